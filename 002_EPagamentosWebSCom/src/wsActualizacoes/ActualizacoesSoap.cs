using System;
using System.Data;
using System.Xml.Serialization;

namespace EPagamentosWebSCom.wsActualizacoes {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://jalridor.pt/", ConfigurationName="wsActualizacoes.ActualizacoesSoap")]
    public interface ActualizacoesSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://jalridor.pt/VerAplic", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet VerAplic(System.Data.DataSet dsAplics);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://jalridor.pt/ListaAplicacoes", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet ListaAplicacoes(string i, int p);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://jalridor.pt/ListaAplicacoes2", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet ListaAplicacoes2(string i, int p);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://jalridor.pt/GetDVersions", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetDVersions(int pp, string adpackage);

        [System.ServiceModel.OperationContractAttribute(Action = "http://jalridor.pt/GetServiceVersions", ReplyAction = "*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        System.Data.DataTable GetServiceVersions(int pp, string sname);

        [System.ServiceModel.OperationContractAttribute(Action="http://jalridor.pt/GetFileDateTime", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetFileDateTime(int pp, string FileName);
    }
}
