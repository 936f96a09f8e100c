/*
 * The WCF contract of the bug report service that BugServiceClient talks to: one operation,
 * CreateReport, offered synchronously and in the Begin/End pattern.
 */
namespace SolriNix.Common.BugServiceReference {
    using System;
    using System.ServiceModel;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace="http://schemas.solrinix.de/publicservices", ConfigurationName="BugServiceReference.BugService")]
    public interface BugService {

        [OperationContract(Action="http://schemas.solrinix.de/publicservices/BugService/CreateReport", ReplyAction="http://schemas.solrinix.de/publicservices/BugService/CreateReportResponse")]
        CreateReportResponse CreateReport(CreateReportRequest request);

        [OperationContract(AsyncPattern=true, Action="http://schemas.solrinix.de/publicservices/BugService/CreateReport", ReplyAction="http://schemas.solrinix.de/publicservices/BugService/CreateReportResponse")]
        IAsyncResult BeginCreateReport(CreateReportRequest request, AsyncCallback callback, object asyncState);

        CreateReportResponse EndCreateReport(IAsyncResult result);
    }
}
