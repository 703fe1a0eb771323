-- Stand-in for the data of the ERP database (ERPLOJA) that the store's SQL Server holds: one
-- store in SC, two ECFs with Z reductions over the two months before the current one (dates
-- computed from current_date), stock, Bloco X settings and messages. Load after erp.sql.

INSERT INTO dbo.cadastro_cli_for (clifor, nome_clifor, razao_social, cgc_cpf, rg_ie, uf)
VALUES ('000101', 'LOJA CENTRO', 'LOJA CENTRO LTDA', '11222333000181', '251234567', 'SC');
INSERT INTO dbo.filiais (filial, clifor, cgc_cpf, matriz)
VALUES ('LOJA CENTRO', '000101', '11222333000181', 'LOJA CENTRO');
INSERT INTO dbo.lojas_varejo (codigo_filial, filial) VALUES ('000001', 'LOJA CENTRO');

-- Certificate subject in three pieces; joined: CN=LOJA CENTRO LTDA:11222333000181, OU=Teste, O=ICP-Brasil, C=BR
INSERT INTO dbo.parametros_loja (codigo_filial, parametro, valor_atual) VALUES
  ('000001', 'ECNPJ_A1_1', 'CN=LOJA CENTRO LTDA:11222333000181'),
  ('000001', 'ECNPJ_A1_2', ', OU=Teste, O=ICP-Brasil'),
  ('000001', 'ECNPJ_A1_3', ', C=BR');

INSERT INTO dbo.loja_impressoras_fiscais (codigo_filial, id_impressora, terminal, id_equipamento, numero_de_serie,
       marca, modelo, tipo_ecf, ecf, data_para_transferencia) VALUES
  ('000001', 1, '001', 'BE091410100011250001', 'BE091410100011250001', 'ECF TESTE', 'MODELO 1', 'ECF-IF', 1, now()),
  ('000001', 2, '002', 'BE091410100011250002', 'BE091410100011250002', 'ECF TESTE', 'MODELO 1', 'ECF-IF', 2, now());

-- Three Z reductions a month (days 3, 12 and 20) per ECF, in the two months before this one.
INSERT INTO dbo.loja_controle_fiscal (codigo_filial, terminal, data_fiscal, id_equipamento, ecf, gt_inicial, gt_final,
       cf_inicial, cf_final, contador_reinicio_operacao, qtde_reducoes_z, total_bruto, data_hora_reducao_z,
       data_para_transferencia)
SELECT '000001', e.terminal, z.dia, e.equip, e.ecf, e.gt + k * 1500, e.gt + (k + 1) * 1500,
       e.coo + k * 40 + 1, e.coo + (k + 1) * 40, e.cro, e.crz + k, 1500, z.dia + time '22:30', now()
  FROM (VALUES ('001', 'BE091410100011250001', 1, 150000.00, 1200, 1, 41),
               ('002', 'BE091410100011250002', 2, 80000.00, 800, 2, 17)) AS e(terminal, equip, ecf, gt, coo, cro, crz)
 CROSS JOIN LATERAL (SELECT k, (date_trunc('month', current_date) - interval '2 month'
                               + (k / 3) * interval '1 month' + ((ARRAY[3, 12, 20])[k % 3 + 1] - 1) * interval '1 day')::date AS dia
                       FROM generate_series(0, 5) k) z;

-- The first Z reduction of ECF 1 was already sent and accepted.
INSERT INTO dbo.lj_blocox_controle_gera_xml (id_blocox, codigo_filial, tipo_arquivo, id_equipamento, cro, crz, data_mes,
       situacao, cod_ret_sefaz, cod_msg_ret_sefaz, msg_ret_sefaz, recibo, data_para_transferencia)
SELECT 1, '000001', 'RZ', id_equipamento, contador_reinicio_operacao, qtde_reducoes_z, data_fiscal,
       6, 1, '', '', '3f2b8c1e-5d4a-4e6f-9a7b-1c2d3e4f5a6b', now()
  FROM dbo.loja_controle_fiscal WHERE id_equipamento = 'BE091410100011250001' AND qtde_reducoes_z = 41;

INSERT INTO dbo.produtos (produto, desc_produto, unidade, preco) VALUES
  ('0001', 'CAMISETA BASICA ALGODAO', 'UN', 39.90),
  ('0002', 'CALCA JEANS SLIM', 'UN', 129.90),
  ('0003', 'MEIA ESPORTIVA', 'PAR', 14.50),
  ('0004', 'TECIDO MALHA', 'M', 22.00),
  ('0005', 'BONE ABA RETA', 'UN', 49.90);
INSERT INTO dbo.estoque_produtos (filial, produto, estoque) VALUES
  ('LOJA CENTRO', '0001', 25), ('LOJA CENTRO', '0002', 12), ('LOJA CENTRO', '0003', 40),
  ('LOJA CENTRO', '0004', 18.5), ('LOJA CENTRO', '0005', 0);

-- The start script keeps the port of these URLs in step with the SEFAZ stand-in's setting.
INSERT INTO dbo.lx_config_blocox (uf, url_envio, url_consulta, inativo) VALUES
  ('SC', 'http://127.0.0.1:18080/wsDfeSiv/Recepcao.asmx', 'http://127.0.0.1:18080/wsDfeSiv/Recepcao.asmx', 0);

-- Kind 1 success text, kind 2 pending thresholds (ACAO 1 warns, 2 blocks sales), kind 3 days
-- after its reference date before a file counts as pending.
INSERT INTO dbo.lx_config_blocox_mensagem (uf, tipo_mensagem, tipo_arquivo, qtde, acao, contexto, mensagem) VALUES
  ('SC', 1, 'RZ', 0, 0, 1, 'Arquivo com Informações da Redução Z do PAF-ECF transmitido com sucesso.\nData: <rzdata>, CRO: <rzcro>, CRZ: <crz>.'),
  ('SC', 1, 'EM', 0, 0, 2, 'Arquivo com Informações do Estoque Mensal do Estabelecimento transmitido com sucesso.\nPeríodo: <emperiodo>.'),
  ('SC', 2, 'RZ', 3, 1, 1, 'HÁ <qtde> ARQUIVOS COM INFORMAÇÕES DA REDUÇÃO Z DO PAF-ECF PENDENTES DE TRANSMISSÃO AO FISCO.'),
  ('SC', 2, 'RZ', 10, 2, 1, 'HÁ <qtde> ARQUIVOS COM INFORMAÇÕES DA REDUÇÃO Z DO PAF-ECF PENDENTES DE TRANSMISSÃO AO FISCO.\nVENDAS BLOQUEADAS ATÉ A TRANSMISSÃO.'),
  ('SC', 2, 'EM', 1, 1, 2, 'HÁ <qtde> ARQUIVOS COM INFORMAÇÕES DO ESTOQUE MENSAL PENDENTES DE TRANSMISSÃO AO FISCO.'),
  ('SC', 2, 'EM', 3, 2, 2, 'HÁ <qtde> ARQUIVOS COM INFORMAÇÕES DO ESTOQUE MENSAL PENDENTES DE TRANSMISSÃO AO FISCO.\nVENDAS BLOQUEADAS ATÉ A TRANSMISSÃO.'),
  ('SC', 3, 'RZ', 5, 0, 1, 'Dias após a Redução Z para contar como pendência.'),
  ('SC', 3, 'EM', 1, 0, 2, 'Dias após o fim do mês para contar o estoque como pendência.');
