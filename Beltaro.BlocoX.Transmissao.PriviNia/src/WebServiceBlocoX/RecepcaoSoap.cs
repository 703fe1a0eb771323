namespace Beltaro.BlocoX.Transmissao.PriviNia.WebServiceBlocoX {
    using System.Runtime.Serialization;
    using System.ServiceModel;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/", ConfigurationName="WebServiceBlocoX.RecepcaoSoap")]
    public interface RecepcaoSoap {
        
        [OperationContractAttribute(Action="http://webservices.sef.sc.gov.br/wsDfeSiv/Consultar", ReplyAction="*")]
        ConsultarResponse Consultar(ConsultarRequest request);
        
        [OperationContractAttribute(Action="http://webservices.sef.sc.gov.br/wsDfeSiv/Consultar", ReplyAction="*")]
        System.Threading.Tasks.Task<ConsultarResponse> ConsultarAsync(ConsultarRequest request);
        
        [OperationContractAttribute(Action="http://webservices.sef.sc.gov.br/wsDfeSiv/Enviar", ReplyAction="*")]
        EnviarResponse Enviar(EnviarRequest request);
        
        [OperationContractAttribute(Action="http://webservices.sef.sc.gov.br/wsDfeSiv/Enviar", ReplyAction="*")]
        System.Threading.Tasks.Task<EnviarResponse> EnviarAsync(EnviarRequest request);
        
        [OperationContractAttribute(Action="http://webservices.sef.sc.gov.br/wsDfeSiv/Validar", ReplyAction="*")]
        ValidarResponse Validar(ValidarRequest request);
        
        [OperationContractAttribute(Action="http://webservices.sef.sc.gov.br/wsDfeSiv/Validar", ReplyAction="*")]
        System.Threading.Tasks.Task<ValidarResponse> ValidarAsync(ValidarRequest request);
        
        [OperationContractAttribute(Action="http://webservices.sef.sc.gov.br/wsDfeSiv/ConsultarSituacaoPafEcf", ReplyAction="*")]
        ConsultarSituacaoPafEcfResponse ConsultarSituacaoPafEcf(ConsultarSituacaoPafEcfRequest request);
        
        [OperationContractAttribute(Action="http://webservices.sef.sc.gov.br/wsDfeSiv/ConsultarSituacaoPafEcf", ReplyAction="*")]
        System.Threading.Tasks.Task<ConsultarSituacaoPafEcfResponse> ConsultarSituacaoPafEcfAsync(ConsultarSituacaoPafEcfRequest request);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(IsWrapped=false)]
    public partial class ConsultarRequest {
        
        [MessageBodyMemberAttribute(Name="Consultar", Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/", Order=0)]
        public ConsultarRequestBody Body;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DataContractAttribute(Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/")]
    public partial class ConsultarRequestBody {
        
        [DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string pRecibo;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(IsWrapped=false)]
    public partial class ConsultarResponse {
        
        [MessageBodyMemberAttribute(Name="ConsultarResponse", Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/", Order=0)]
        public ConsultarResponseBody Body;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DataContractAttribute(Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/")]
    public partial class ConsultarResponseBody {
        
        [DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string ConsultarResult;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(IsWrapped=false)]
    public partial class EnviarRequest {
        
        [MessageBodyMemberAttribute(Name="Enviar", Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/", Order=0)]
        public EnviarRequestBody Body;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DataContractAttribute(Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/")]
    public partial class EnviarRequestBody {
        
        [DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public byte[] pXmlZipado;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(IsWrapped=false)]
    public partial class EnviarResponse {
        
        [MessageBodyMemberAttribute(Name="EnviarResponse", Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/", Order=0)]
        public EnviarResponseBody Body;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DataContractAttribute(Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/")]
    public partial class EnviarResponseBody {
        
        [DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string EnviarResult;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(IsWrapped=false)]
    public partial class ValidarRequest {
        
        [MessageBodyMemberAttribute(Name="Validar", Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/", Order=0)]
        public ValidarRequestBody Body;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DataContractAttribute(Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/")]
    public partial class ValidarRequestBody {
        
        [DataMemberAttribute(Order=0)]
        public bool pValidarPafEcfEEcf;
        
        [DataMemberAttribute(Order=1)]
        public bool pValidarAssinaturaDigital;
        
        [DataMemberAttribute(EmitDefaultValue=false, Order=2)]
        public string pXml;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(IsWrapped=false)]
    public partial class ValidarResponse {
        
        [MessageBodyMemberAttribute(Name="ValidarResponse", Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/", Order=0)]
        public ValidarResponseBody Body;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DataContractAttribute(Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/")]
    public partial class ValidarResponseBody {
        
        [DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string ValidarResult;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(IsWrapped=false)]
    public partial class ConsultarSituacaoPafEcfRequest {
        
        [MessageBodyMemberAttribute(Name="ConsultarSituacaoPafEcf", Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/", Order=0)]
        public ConsultarSituacaoPafEcfRequestBody Body;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DataContractAttribute(Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/")]
    public partial class ConsultarSituacaoPafEcfRequestBody {
        
        [DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string pXml;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(IsWrapped=false)]
    public partial class ConsultarSituacaoPafEcfResponse {
        
        [MessageBodyMemberAttribute(Name="ConsultarSituacaoPafEcfResponse", Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/", Order=0)]
        public ConsultarSituacaoPafEcfResponseBody Body;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DataContractAttribute(Namespace="http://webservices.sef.sc.gov.br/wsDfeSiv/")]
    public partial class ConsultarSituacaoPafEcfResponseBody {
        
        [DataMemberAttribute(EmitDefaultValue=false, Order=0)]
        public string ConsultarSituacaoPafEcfResult;
    }
}
