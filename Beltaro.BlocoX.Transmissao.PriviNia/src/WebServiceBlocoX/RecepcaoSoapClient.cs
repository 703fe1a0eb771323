namespace Beltaro.BlocoX.Transmissao.PriviNia.WebServiceBlocoX {
    using System.ServiceModel;
    using System.Threading.Tasks;
    
    
    [System.Diagnostics.DebuggerStepThrough()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class RecepcaoSoapClient : System.ServiceModel.ClientBase<RecepcaoSoap>, RecepcaoSoap {
        
        public RecepcaoSoapClient() {
        }
        
        public RecepcaoSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public RecepcaoSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RecepcaoSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RecepcaoSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ConsultarResponse RecepcaoSoap.Consultar(ConsultarRequest request) {
            return base.Channel.Consultar(request);
        }
        
        public string Consultar(string pRecibo) {
            ConsultarRequest inValue = new ConsultarRequest();
            inValue.Body = new ConsultarRequestBody();
            inValue.Body.pRecibo = pRecibo;
            ConsultarResponse retVal = ((RecepcaoSoap)(this)).Consultar(inValue);
            return retVal.Body.ConsultarResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ConsultarResponse> RecepcaoSoap.ConsultarAsync(ConsultarRequest request) {
            return base.Channel.ConsultarAsync(request);
        }
        
        public System.Threading.Tasks.Task<ConsultarResponse> ConsultarAsync(string pRecibo) {
            ConsultarRequest inValue = new ConsultarRequest();
            inValue.Body = new ConsultarRequestBody();
            inValue.Body.pRecibo = pRecibo;
            return ((RecepcaoSoap)(this)).ConsultarAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        EnviarResponse RecepcaoSoap.Enviar(EnviarRequest request) {
            return base.Channel.Enviar(request);
        }
        
        public string Enviar(byte[] pXmlZipado) {
            EnviarRequest inValue = new EnviarRequest();
            inValue.Body = new EnviarRequestBody();
            inValue.Body.pXmlZipado = pXmlZipado;
            EnviarResponse retVal = ((RecepcaoSoap)(this)).Enviar(inValue);
            return retVal.Body.EnviarResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<EnviarResponse> RecepcaoSoap.EnviarAsync(EnviarRequest request) {
            return base.Channel.EnviarAsync(request);
        }
        
        public System.Threading.Tasks.Task<EnviarResponse> EnviarAsync(byte[] pXmlZipado) {
            EnviarRequest inValue = new EnviarRequest();
            inValue.Body = new EnviarRequestBody();
            inValue.Body.pXmlZipado = pXmlZipado;
            return ((RecepcaoSoap)(this)).EnviarAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ValidarResponse RecepcaoSoap.Validar(ValidarRequest request) {
            return base.Channel.Validar(request);
        }
        
        public string Validar(bool pValidarPafEcfEEcf, bool pValidarAssinaturaDigital, string pXml) {
            ValidarRequest inValue = new ValidarRequest();
            inValue.Body = new ValidarRequestBody();
            inValue.Body.pValidarPafEcfEEcf = pValidarPafEcfEEcf;
            inValue.Body.pValidarAssinaturaDigital = pValidarAssinaturaDigital;
            inValue.Body.pXml = pXml;
            ValidarResponse retVal = ((RecepcaoSoap)(this)).Validar(inValue);
            return retVal.Body.ValidarResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ValidarResponse> RecepcaoSoap.ValidarAsync(ValidarRequest request) {
            return base.Channel.ValidarAsync(request);
        }
        
        public System.Threading.Tasks.Task<ValidarResponse> ValidarAsync(bool pValidarPafEcfEEcf, bool pValidarAssinaturaDigital, string pXml) {
            ValidarRequest inValue = new ValidarRequest();
            inValue.Body = new ValidarRequestBody();
            inValue.Body.pValidarPafEcfEEcf = pValidarPafEcfEEcf;
            inValue.Body.pValidarAssinaturaDigital = pValidarAssinaturaDigital;
            inValue.Body.pXml = pXml;
            return ((RecepcaoSoap)(this)).ValidarAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ConsultarSituacaoPafEcfResponse RecepcaoSoap.ConsultarSituacaoPafEcf(ConsultarSituacaoPafEcfRequest request) {
            return base.Channel.ConsultarSituacaoPafEcf(request);
        }
        
        public string ConsultarSituacaoPafEcf(string pXml) {
            ConsultarSituacaoPafEcfRequest inValue = new ConsultarSituacaoPafEcfRequest();
            inValue.Body = new ConsultarSituacaoPafEcfRequestBody();
            inValue.Body.pXml = pXml;
            ConsultarSituacaoPafEcfResponse retVal = ((RecepcaoSoap)(this)).ConsultarSituacaoPafEcf(inValue);
            return retVal.Body.ConsultarSituacaoPafEcfResult;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ConsultarSituacaoPafEcfResponse> RecepcaoSoap.ConsultarSituacaoPafEcfAsync(ConsultarSituacaoPafEcfRequest request) {
            return base.Channel.ConsultarSituacaoPafEcfAsync(request);
        }
        
        public System.Threading.Tasks.Task<ConsultarSituacaoPafEcfResponse> ConsultarSituacaoPafEcfAsync(string pXml) {
            ConsultarSituacaoPafEcfRequest inValue = new ConsultarSituacaoPafEcfRequest();
            inValue.Body = new ConsultarSituacaoPafEcfRequestBody();
            inValue.Body.pXml = pXml;
            return ((RecepcaoSoap)(this)).ConsultarSituacaoPafEcfAsync(inValue);
        }
    }
}
