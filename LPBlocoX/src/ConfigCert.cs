/*
 * A dialog for picking a certificate subject, listed either from Main.ObterCertificados (filtered
 * by text and validity) or from the one certificate built from the database for sCodigoFilial. The
 * caller sets CertSubject, sCodigoFilial and the flags, shows the form, then reads Ok, CertSubject
 * and bCertificadoDoBancoDeDados. A search fills the list and selects its first item, the
 * selection copies the subject into the text box, and OK commits whatever text the box holds.
 */
using Beltaro.BlocoX;
using Beltaro.BlocoX.Util;
using System;
using System.Collections;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;


namespace BlocoX
{
  public class ConfigCert : System.Windows.Forms.Form
  {
    /// <summary>
    /// Null until ConfigCert_Load runs.
    /// </summary>
    Main m_objBX;
    bool m_blnOk = false;
    /// <summary>
    /// Stays false with the parameterless constructor, so the valid-only box starts unchecked.
    /// </summary>
    bool bProducao = false;
	//Indica se o certificado foi obtido no banco de dados.
	public bool bCertificadoDoBancoDeDados = false;
    //Codigo da filial
	public String sCodigoFilial {get; set;}
    private System.Windows.Forms.Label labelCertificado;
    private System.Windows.Forms.TextBox textBoxCert;
    private System.Windows.Forms.Button buttonBuscarCert;
    private System.Windows.Forms.Button buttonOk;
    private System.Windows.Forms.ListBox lbCertificados;
    private System.Windows.Forms.CheckBox checkBoxValido;
    private System.Windows.Forms.Label labelFiltro;
    private System.Windows.Forms.TextBox textBoxFiltro;
    private System.Windows.Forms.CheckBox chkUsaCertDb;
    private System.ComponentModel.IContainer components = null;

    public string CertSubject { get; set; }
    /// <summary>
    /// True only after OK was pressed with a non-empty subject; closing the dialog any other way
    /// leaves it false.
    /// </summary>
    public bool Ok{ get{ return m_blnOk; } }

    public ConfigCert()
    {
      InitializeComponent();
    }
    public ConfigCert(Boolean bAmbienteProducao, bool bUsaCertFromDb)
    {
      InitializeComponent();
      bProducao = bAmbienteProducao;
	  bCertificadoDoBancoDeDados = bUsaCertFromDb;
    }
    private void ConfigCert_Load(object sender, EventArgs e)
    {
      // The caller sets CertSubject and the flags before showing the dialog, so the current choice
      // is shown on load.
      textBoxCert.Text = CertSubject;
      // Production starts with only valid certificates listed.
      checkBoxValido.Checked = bProducao;
      chkUsaCertDb.Checked = bCertificadoDoBancoDeDados;
      
      // Created on Load, so the store search works only once the form has loaded.
      m_objBX = new Main();
    }

    /// <summary>
    /// Rebuilds the list from the source the checkbox chooses, then selects the first entry so its
    /// subject reaches textBoxCert through lbCertificados_SelectedIndexChanged.
    /// </summary>
    private void buttonBuscarCert_Click(object sender, EventArgs e)
    {
      System.Security.Cryptography.X509Certificates.X509Certificate2 cert = null;

		if (chkUsaCertDb.Checked == true)
		{
			try
			{
				// On failure the message is shown and the previous list is kept, because the list
				// is cleared only after success.
				cert = Beltaro.BlocoX.Util.CertificadoDigitalUtil.ConstruirCertificadoDigital(sCodigoFilial, new SqlConnection(ConnectionStringUtil.GetConnectionString()));
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			lbCertificados.Items.Clear();
			// The database path always yields exactly one entry, the built certificate's subject.
			lbCertificados.Items.Add(cert.Subject);
		} 
		else
		{
			// The result is one text block with each certificate's fields on separate lines.
			string strCertSubject = m_objBX.ObterCertificados(textBoxFiltro.Text, checkBoxValido.Checked);
			string[] sArrCerts = { "\r" };
			string[] sArrSubjects = { "\n" };
			// Splitting on "\r" and then on "\n" handles either line ending. For example, "A\r\nB"
			// gives "A", "" and "B", and the empty entry is dropped.
			string[] sSubjects = strCertSubject.Split(sArrCerts, StringSplitOptions.None);
			ArrayList lstDadosCertificados = new ArrayList();
			lbCertificados.Items.Clear();
			foreach (var certSubjects in sSubjects)
			{
				var dadosCertificados = certSubjects.Split(sArrSubjects, StringSplitOptions.None);
				foreach (var dadosCert in dadosCertificados)
				{
					if (!String.IsNullOrEmpty(dadosCert)) lstDadosCertificados.Add(dadosCert);
				}
			}
			//pula de 3 em 3 (pega somente o subject)
			for (int i = 0; i < lstDadosCertificados.Count; i+=3)
			{
				lbCertificados.Items.Add(lstDadosCertificados[i]);
			}
		}
		// An empty result leaves textBoxCert unchanged, because no selection event fires.
		if (lbCertificados.Items.Count > 0)
		{
			//seleciona o primeiro item.
			lbCertificados.SetSelected(0, true);
		}
		//força a atualização da lista.
		lbCertificados.Refresh();
    }

    private void buttonOk_Click(object sender, EventArgs e)
    {
      if(textBoxCert.Text.Length > 0)
      {
        CertSubject = textBoxCert.Text;
		// The source is returned together with the subject so the caller loads it from the same
		// place.
		bCertificadoDoBancoDeDados = chkUsaCertDb.Checked;
        m_blnOk = true;
        Close();
      }
      else
        MessageBox.Show("Informe o subject de um certificado.");
    }

    /// <summary>
    /// Reached both from a user click and from the automatic first-item selection after a search.
    /// </summary>
    private void lbCertificados_SelectedIndexChanged(object sender, EventArgs e)
    {
      textBoxCert.Text = lbCertificados.Text;
      textBoxCert.Refresh();
    }

    /// <summary>
    /// Updates the public flag at once, so a caller that reads it after the dialog closes without
    /// OK still sees the last checkbox state.
    /// </summary>
    private void chkUsaCertDb_CheckedChanged(object sender, EventArgs e)
    {
      if (chkUsaCertDb.Checked)
        bCertificadoDoBancoDeDados = true;
      else
        bCertificadoDoBancoDeDados = false;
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
    /// Builds and places the controls and wires every event handler used above; the form's Load
    /// handler is attached here, which is what runs ConfigCert_Load.
    /// </summary>
    private void InitializeComponent()
    {
      this.labelCertificado = new System.Windows.Forms.Label();
      this.textBoxCert = new System.Windows.Forms.TextBox();
      this.buttonBuscarCert = new System.Windows.Forms.Button();
      this.buttonOk = new System.Windows.Forms.Button();
      this.lbCertificados = new System.Windows.Forms.ListBox();
      this.checkBoxValido = new System.Windows.Forms.CheckBox();
      this.labelFiltro = new System.Windows.Forms.Label();
      this.textBoxFiltro = new System.Windows.Forms.TextBox();
      this.chkUsaCertDb = new System.Windows.Forms.CheckBox();
      this.SuspendLayout();
      // 
      // labelCertificado
      // 
      this.labelCertificado.AutoSize = true;
      this.labelCertificado.Location = new System.Drawing.Point(14, 20);
      this.labelCertificado.Name = "labelCertificado";
      this.labelCertificado.Size = new System.Drawing.Size(60, 13);
      this.labelCertificado.TabIndex = 0;
      this.labelCertificado.Text = "Certificado:";
      // 
      // textBoxCert
      // 
      this.textBoxCert.Location = new System.Drawing.Point(80, 13);
      this.textBoxCert.Name = "textBoxCert";
      this.textBoxCert.Size = new System.Drawing.Size(742, 20);
      this.textBoxCert.TabIndex = 1;
      // 
      // buttonBuscarCert
      // 
      this.buttonBuscarCert.Location = new System.Drawing.Point(17, 55);
      this.buttonBuscarCert.Name = "buttonBuscarCert";
      this.buttonBuscarCert.Size = new System.Drawing.Size(114, 23);
      this.buttonBuscarCert.TabIndex = 2;
      this.buttonBuscarCert.Text = "Buscar Certificados";
      this.buttonBuscarCert.UseVisualStyleBackColor = true;
      this.buttonBuscarCert.Click += new System.EventHandler(this.buttonBuscarCert_Click);
      // 
      // buttonOk
      // 
      this.buttonOk.Location = new System.Drawing.Point(746, 55);
      this.buttonOk.Name = "buttonOk";
      this.buttonOk.Size = new System.Drawing.Size(75, 23);
      this.buttonOk.TabIndex = 4;
      this.buttonOk.Text = "OK";
      this.buttonOk.UseVisualStyleBackColor = true;
      this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
      // 
      // lbCertificados
      // 
      this.lbCertificados.FormattingEnabled = true;
      this.lbCertificados.Location = new System.Drawing.Point(18, 122);
      this.lbCertificados.Name = "lbCertificados";
      this.lbCertificados.ScrollAlwaysVisible = true;
      this.lbCertificados.Size = new System.Drawing.Size(802, 251);
      this.lbCertificados.TabIndex = 5;
      this.lbCertificados.SelectedIndexChanged += new System.EventHandler(this.lbCertificados_SelectedIndexChanged);
      // 
      // checkBoxValido
      // 
      this.checkBoxValido.AutoSize = true;
      this.checkBoxValido.Location = new System.Drawing.Point(147, 55);
      this.checkBoxValido.Name = "checkBoxValido";
      this.checkBoxValido.Size = new System.Drawing.Size(158, 17);
      this.checkBoxValido.TabIndex = 6;
      this.checkBoxValido.Text = "Apenas certificados válidos.";
      this.checkBoxValido.UseVisualStyleBackColor = true;
      // 
      // labelFiltro
      // 
      this.labelFiltro.AutoSize = true;
      this.labelFiltro.Location = new System.Drawing.Point(18, 83);
      this.labelFiltro.Name = "labelFiltro";
      this.labelFiltro.Size = new System.Drawing.Size(32, 13);
      this.labelFiltro.TabIndex = 7;
      this.labelFiltro.Text = "Filtro:";
      // 
      // textBoxFiltro
      // 
      this.textBoxFiltro.Location = new System.Drawing.Point(56, 80);
      this.textBoxFiltro.Name = "textBoxFiltro";
      this.textBoxFiltro.Size = new System.Drawing.Size(764, 20);
      this.textBoxFiltro.TabIndex = 8;
      // 
      // chkUsaCertDb
      // 
      this.chkUsaCertDb.AutoSize = true;
      this.chkUsaCertDb.Location = new System.Drawing.Point(311, 55);
      this.chkUsaCertDb.Name = "chkUsaCertDb";
      this.chkUsaCertDb.Size = new System.Drawing.Size(195, 17);
      this.chkUsaCertDb.TabIndex = 9;
      this.chkUsaCertDb.Text = "Usar certificado do banco de dados";
      this.chkUsaCertDb.UseVisualStyleBackColor = true;
      this.chkUsaCertDb.CheckedChanged += new System.EventHandler(this.chkUsaCertDb_CheckedChanged);
      // 
      // ConfigCert
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(834, 394);
      this.Controls.Add(this.chkUsaCertDb);
      this.Controls.Add(this.textBoxFiltro);
      this.Controls.Add(this.labelFiltro);
      this.Controls.Add(this.checkBoxValido);
      this.Controls.Add(this.lbCertificados);
      this.Controls.Add(this.buttonOk);
      this.Controls.Add(this.buttonBuscarCert);
      this.Controls.Add(this.textBoxCert);
      this.Controls.Add(this.labelCertificado);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.MaximizeBox = false;
      this.Name = "ConfigCert";
      this.Text = "Configurar Certificado";
      this.Load += new System.EventHandler(this.ConfigCert_Load);
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
