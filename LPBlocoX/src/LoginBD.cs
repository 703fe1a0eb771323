/*
 * A modal dialog for database connection data: server, database, user, password and Windows
 * authentication. The caller sets the public properties before showing it, and Load copies them
 * into the controls. On OK the entered values are turned into a connection string by SqlUtil and
 * tested. Only when that connection opens are the trimmed values and the connection string written
 * back to the properties and Ok set to true. Callers should therefore read the properties only
 * when Ok is true.
 */
using System;
using System.Windows.Forms;

namespace BlocoX
{
  public class LoginBD : System.Windows.Forms.Form
  {
    /// <summary>
    /// Stays false when the dialog is closed by Cancel, Esc or the window frame; only a tested OK
    /// sets it.
    /// </summary>
    bool m_blnOk = false;
    private System.Windows.Forms.Label labelServidor;
    private System.Windows.Forms.Label labelBD;
    private System.Windows.Forms.Label labelUsuario;
    private System.Windows.Forms.Label labelSenha;
    private System.Windows.Forms.TextBox textBoxServidor;
    private System.Windows.Forms.TextBox textBoxBD;
    private System.Windows.Forms.TextBox textBoxUsuario;
    private System.Windows.Forms.TextBox textBoxSenha;
    private System.Windows.Forms.CheckBox checkBoxAW;
    private System.Windows.Forms.Button buttonOk;
    private System.Windows.Forms.Button buttonCancelar;
    private System.ComponentModel.IContainer components = null;

    public string Servidor { get; set; }
    public string BD { get; set; }
    public string Usuario { get; set; }
    public string Senha { get; set; }
    public bool AutenticacaoWindows { get; set; }
    public string ConnectionString { get; set; }
    /// <summary>
    /// True only after OK was pressed with data whose connection opens.
    /// </summary>
    public bool Ok { get { return m_blnOk; } }

    public LoginBD()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Runs when the form is first shown, so properties assigned after that are not shown. Setting
    /// Checked to true raises CheckedChanged, which disables the user and password boxes.
    /// </summary>
    private void LoginBD_Load(object sender, EventArgs e)
    {
      textBoxServidor.Text = Servidor;
      textBoxBD.Text = BD;
      textBoxUsuario.Text = Usuario;
      textBoxSenha.Text = Senha;
      checkBoxAW.Checked = AutenticacaoWindows;
    }

    private void buttonOk_Click(object sender, EventArgs e)
    {
      // Server, database and user are trimmed, but the password is passed as typed, spaces
      // included.
      LPBlocoX.sInfoConexao infoConexao = new LPBlocoX.sInfoConexao
      {
        Servidor = textBoxServidor.Text.Trim(),
        BD = textBoxBD.Text.Trim(),
        Usuario = textBoxUsuario.Text.Trim(),
        Senha = textBoxSenha.Text,
        AW = checkBoxAW.Checked
      };
      string strConnectionString = SqlUtil.RetornarConexaoDb(infoConexao).ConnectionString;

      // On failure the dialog stays open and the properties keep their earlier values, so the user
      // can correct the data and try again.
      if (!SqlUtil.ConexaoComSQL(strConnectionString))
      {
        MessageBox.Show("Não foi possível conectar ao banco de dados com os dados informados.", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }

      Servidor = infoConexao.Servidor;
      BD = infoConexao.BD;
      Usuario = infoConexao.Usuario;
      Senha = infoConexao.Senha;
      AutenticacaoWindows = infoConexao.AW;
      ConnectionString = strConnectionString;
      m_blnOk = true;
      Close();
    }

    private void buttonCancelar_Click(object sender, EventArgs e)
    {
      Close();
    }

    /// <summary>
    /// The user and password boxes are only disabled, so their text is still read and passed along
    /// by buttonOk_Click.
    /// </summary>
    private void checkBoxAW_CheckedChanged(object sender, EventArgs e)
    {
      textBoxUsuario.Enabled = !checkBoxAW.Checked;
      textBoxSenha.Enabled = !checkBoxAW.Checked;
    }
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
    /// <summary>
    /// AcceptButton and CancelButton below make Enter run the OK handler and Esc run the Cancel
    /// handler.
    /// </summary>
    private void InitializeComponent()
    {
      this.labelServidor = new System.Windows.Forms.Label();
      this.labelBD = new System.Windows.Forms.Label();
      this.labelUsuario = new System.Windows.Forms.Label();
      this.labelSenha = new System.Windows.Forms.Label();
      this.textBoxServidor = new System.Windows.Forms.TextBox();
      this.textBoxBD = new System.Windows.Forms.TextBox();
      this.textBoxUsuario = new System.Windows.Forms.TextBox();
      this.textBoxSenha = new System.Windows.Forms.TextBox();
      this.checkBoxAW = new System.Windows.Forms.CheckBox();
      this.buttonOk = new System.Windows.Forms.Button();
      this.buttonCancelar = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // labelServidor
      // 
      this.labelServidor.AutoSize = true;
      this.labelServidor.Location = new System.Drawing.Point(14, 16);
      this.labelServidor.Name = "labelServidor";
      this.labelServidor.Text = "Servidor:";
      // 
      // labelBD
      // 
      this.labelBD.AutoSize = true;
      this.labelBD.Location = new System.Drawing.Point(14, 42);
      this.labelBD.Name = "labelBD";
      this.labelBD.Text = "Banco de dados:";
      // 
      // labelUsuario
      // 
      this.labelUsuario.AutoSize = true;
      this.labelUsuario.Location = new System.Drawing.Point(14, 94);
      this.labelUsuario.Name = "labelUsuario";
      this.labelUsuario.Text = "Usuário:";
      // 
      // labelSenha
      // 
      this.labelSenha.AutoSize = true;
      this.labelSenha.Location = new System.Drawing.Point(14, 120);
      this.labelSenha.Name = "labelSenha";
      this.labelSenha.Text = "Senha:";
      // 
      // textBoxServidor
      // 
      this.textBoxServidor.Location = new System.Drawing.Point(110, 13);
      this.textBoxServidor.Name = "textBoxServidor";
      this.textBoxServidor.Size = new System.Drawing.Size(220, 20);
      this.textBoxServidor.TabIndex = 0;
      // 
      // textBoxBD
      // 
      this.textBoxBD.Location = new System.Drawing.Point(110, 39);
      this.textBoxBD.Name = "textBoxBD";
      this.textBoxBD.Size = new System.Drawing.Size(220, 20);
      this.textBoxBD.TabIndex = 1;
      // 
      // checkBoxAW
      // 
      this.checkBoxAW.AutoSize = true;
      this.checkBoxAW.Location = new System.Drawing.Point(110, 66);
      this.checkBoxAW.Name = "checkBoxAW";
      this.checkBoxAW.TabIndex = 2;
      this.checkBoxAW.Text = "Autenticação do Windows";
      this.checkBoxAW.UseVisualStyleBackColor = true;
      this.checkBoxAW.CheckedChanged += new System.EventHandler(this.checkBoxAW_CheckedChanged);
      // 
      // textBoxUsuario
      // 
      this.textBoxUsuario.Location = new System.Drawing.Point(110, 91);
      this.textBoxUsuario.Name = "textBoxUsuario";
      this.textBoxUsuario.Size = new System.Drawing.Size(220, 20);
      this.textBoxUsuario.TabIndex = 3;
      // 
      // textBoxSenha
      // 
      this.textBoxSenha.Location = new System.Drawing.Point(110, 117);
      this.textBoxSenha.Name = "textBoxSenha";
      this.textBoxSenha.PasswordChar = '*';
      this.textBoxSenha.Size = new System.Drawing.Size(220, 20);
      this.textBoxSenha.TabIndex = 4;
      // 
      // buttonOk
      // 
      this.buttonOk.Location = new System.Drawing.Point(174, 150);
      this.buttonOk.Name = "buttonOk";
      this.buttonOk.Size = new System.Drawing.Size(75, 23);
      this.buttonOk.TabIndex = 5;
      this.buttonOk.Text = "OK";
      this.buttonOk.UseVisualStyleBackColor = true;
      this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
      // 
      // buttonCancelar
      // 
      this.buttonCancelar.Location = new System.Drawing.Point(255, 150);
      this.buttonCancelar.Name = "buttonCancelar";
      this.buttonCancelar.Size = new System.Drawing.Size(75, 23);
      this.buttonCancelar.TabIndex = 6;
      this.buttonCancelar.Text = "Cancelar";
      this.buttonCancelar.UseVisualStyleBackColor = true;
      this.buttonCancelar.Click += new System.EventHandler(this.buttonCancelar_Click);
      // 
      // LoginBD
      // 
      this.AcceptButton = this.buttonOk;
      this.CancelButton = this.buttonCancelar;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(346, 186);
      this.Controls.Add(this.buttonCancelar);
      this.Controls.Add(this.buttonOk);
      this.Controls.Add(this.textBoxSenha);
      this.Controls.Add(this.textBoxUsuario);
      this.Controls.Add(this.checkBoxAW);
      this.Controls.Add(this.textBoxBD);
      this.Controls.Add(this.textBoxServidor);
      this.Controls.Add(this.labelSenha);
      this.Controls.Add(this.labelUsuario);
      this.Controls.Add(this.labelBD);
      this.Controls.Add(this.labelServidor);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "LoginBD";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Conexão com o Banco de Dados";
      this.Load += new System.EventHandler(this.LoginBD_Load);
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
