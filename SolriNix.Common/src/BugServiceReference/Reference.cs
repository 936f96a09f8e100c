namespace SolriNix.Common.BugServiceReference {
    using System.Runtime.Serialization;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
using System.Xml.Serialization;
using JetBrains.Annotations;
    

    /// <remarks />
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    [System.ServiceModel.MessageContractAttribute(WrapperName="CreateReport", WrapperNamespace="http://schemas.solrinix.de/publicservices", IsWrapped=true)]
    public partial class CreateReportRequest {
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=0)]
        public string sourceId;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=1)]
        public System.Nullable<DateTimeOffset> clientTimeStamp;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=2)]
        public System.Nullable<bool> userIsInteractive;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=3)]
        public string loginUsername;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=4)]
        public string machineName;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=5)]
        public string machineOs;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=6)]
        public string machineArchitecture;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=7)]
        public string osEnvironment;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=8)]
        public string specialFolders;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=9)]
        public string applicationName;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=10)]
        public string applicationVersion;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=11)]
        public string applicationFrameworkVersion;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=12)]
        public string applicationArchitecture;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=13)]
        public string applicationDetails;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=14)]
        public string applicationUsername;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=15)]
        public string applicationUserDetails;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=16)]
        public string exceptionClass;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=17)]
        public string exceptionMessage;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=18)]
        public string exceptionStacktrace;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=19)]
        public string serializedException;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=20)]
        public string primaryConnection;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=21)]
        public string contactName;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=22)]
        public string contactEmail;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=23)]
        public string shortReport;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=24)]
        public string detailedReport;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=25)]
        public System.Nullable<bool> isReplicable;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=26)]
        public byte[] attachment;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=27)]
        public string installedUICulture;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=28)]
        public string currentUICulture;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=29)]
        public string currentCulture;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=30)]
        public System.Xml.Linq.XElement traceLog;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=31)]
        public string applicationVCSID;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=32)]
        public System.Nullable<byte> licenseStatus;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=33)]
        public string licenseTrackNumber;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=34)]
        public string hardwareId;
        
        /// <remarks />
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://schemas.solrinix.de/publicservices", Order=35)]
        public System.Nullable<Guid> dongleId;
        
        /// <remarks />
        public CreateReportRequest() {
        }

        public CreateReportRequest(string sourceId, System.Nullable<DateTimeOffset> clientTimeStamp, System.Nullable<bool> userIsInteractive, string loginUsername, string machineName, string machineOs, string machineArchitecture, string osEnvironment, string specialFolders, string applicationName, string applicationVersion, string applicationFrameworkVersion, string applicationArchitecture, string applicationDetails, string applicationUsername, string applicationUserDetails, string exceptionClass, string exceptionMessage, string exceptionStacktrace, string serializedException, string primaryConnection, string contactName, string contactEmail, string shortReport, string detailedReport, System.Nullable<bool> isReplicable, byte[] attachment, string installedUICulture, string currentUICulture, string currentCulture, System.Xml.Linq.XElement traceLog, string applicationVCSID, System.Nullable<byte> licenseStatus, string licenseTrackNumber, string hardwareId, System.Nullable<Guid> dongleId) {
            this.sourceId = sourceId;
            this.clientTimeStamp = clientTimeStamp;
            this.userIsInteractive = userIsInteractive;
            this.loginUsername = loginUsername;
            this.machineName = machineName;
            this.machineOs = machineOs;
            this.machineArchitecture = machineArchitecture;
            this.osEnvironment = osEnvironment;
            this.specialFolders = specialFolders;
            this.applicationName = applicationName;
            this.applicationVersion = applicationVersion;
            this.applicationFrameworkVersion = applicationFrameworkVersion;
            this.applicationArchitecture = applicationArchitecture;
            this.applicationDetails = applicationDetails;
            this.applicationUsername = applicationUsername;
            this.applicationUserDetails = applicationUserDetails;
            this.exceptionClass = exceptionClass;
            this.exceptionMessage = exceptionMessage;
            this.exceptionStacktrace = exceptionStacktrace;
            this.serializedException = serializedException;
            this.primaryConnection = primaryConnection;
            this.contactName = contactName;
            this.contactEmail = contactEmail;
            this.shortReport = shortReport;
            this.detailedReport = detailedReport;
            this.isReplicable = isReplicable;
            this.attachment = attachment;
            this.installedUICulture = installedUICulture;
            this.currentUICulture = currentUICulture;
            this.currentCulture = currentCulture;
            this.traceLog = traceLog;
            this.applicationVCSID = applicationVCSID;
            this.licenseStatus = licenseStatus;
            this.licenseTrackNumber = licenseTrackNumber;
            this.hardwareId = hardwareId;
            this.dongleId = dongleId;
        }

        public string ApplicationVersionP {
            get {
                return applicationVersion;
            }
        }

        [XmlAttribute("verification")]
        public string CallCreateAntiTamperingTokenToSetThis { get; set; }

        public static System.Xml.Linq.XElement GetExceptionMessage([NotNull]System.Exception ex) {
            var root = new System.Xml.Linq.XElement("Message", new System.Xml.Linq.XAttribute("text", ex.Message));

            var exceptType = ex.GetType();
            root.Add(new System.Xml.Linq.XAttribute("type", exceptType.AssemblyQualifiedName));

            if(exceptType.IsGenericType && exceptType.GetGenericTypeDefinition() == typeof(System.ServiceModel.FaultException<>)) {
                root.Add(new System.Xml.Linq.XElement("FaultDetail", ex));
            }

            foreach(var innerExcept in GetInnerExeptions(ex)) {
                root.Add(GetExceptionMessage(innerExcept));
            }

            return root;
        }

        private IEnumerable<System.Collections.Generic.KeyValuePair<char, string>> GetVerificationParts() {
            yield return CreateTuple('a', applicationArchitecture);
            yield return CreateTuple('f', applicationFrameworkVersion);
            yield return CreateTuple('v', applicationVersion);
            yield return CreateTuple('t', String.Format("{0:o}", clientTimeStamp));
            yield return CreateTuple('c', currentCulture);
            yield return CreateTuple('u', currentUICulture);
            yield return CreateTuple('e', exceptionClass);
            yield return CreateTuple('m', exceptionMessage);
            yield return CreateTuple('o', machineOs);
            yield return CreateTuple('s', serializedException);
            yield return CreateTuple('i', sourceId);
        }

        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Signs the request for verification-purposes. The antitampering-token must be set before the request is sent!
        /// </summary>
        public void CreateAntiTamperingToken() {

            var verification = GetVerificationParts().ToDictionary(t => t.Key, t => t.Value ?? String.Empty);

            var rnd = new Random();
            var verificationList = verification.OrderBy(kv => rnd.NextDouble()).ToList();

            var fp = new System.Text.StringBuilder(verificationList.Count);
            foreach(var verif in verificationList) {
                fp.Append(verif.Key);
            }

            var sb = new System.Text.StringBuilder(verificationList.Sum(kv => kv.Value.Length) + fp.Length);

            foreach(var verif in verificationList) {
                sb.Append(verif.Value);
            }

            sb.Append(fp); // append at end for beeing more independent from the order

            string hashInhex;
            using(var md5 = System.Security.Cryptography.MD5.Create()) {
                Console.WriteLine(sb);
                var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
                Console.WriteLine(hash);
                hashInhex = new Guid(hash).ToString("n");
            }

            this.CallCreateAntiTamperingTokenToSetThis = fp + ":" + hashInhex;
        }

        private static System.Collections.Generic.KeyValuePair<TKey, TValue> CreateTuple<TKey, TValue>(TKey key, TValue value) {
            return new System.Collections.Generic.KeyValuePair<TKey, TValue>(key, value);
        }

        public void FillProductAndMachineInfo(SolriNix.Public.Basics.IVersionHolder versionHolder) {
            if(versionHolder == null) {
                logger.Warn("versionHolder is null; ExceptionReporting.Initialize() has not been called, yet!");
            }

            loginUsername = Environment.UserDomainName + @"\" + Environment.UserName;
            machineName = Environment.MachineName;
            userIsInteractive = Environment.UserInteractive;

            machineArchitecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine);

            installedUICulture = System.Globalization.CultureInfo.InstalledUICulture.Name;

            var appAssembly = System.Reflection.Assembly.GetEntryAssembly();
            var appInfo = (appAssembly != null && System.IO.File.Exists(appAssembly.Location)) ? FileVersionInfo.GetVersionInfo(appAssembly.Location) : GetFileVersionInfoFromCurrentProcess();
            string appDescription = appInfo.FileDescription;
            string appProductname = appInfo.ProductName;
            this.applicationVersion = appInfo.FileVersion;

            this.applicationVCSID = versionHolder != null ? versionHolder.VersionControlSystemID : "{no versionholder!}";

            var os = Environment.OSVersion;

            this.applicationName = appDescription + " [" + appProductname + "]";
            this.machineOs = os.ToString();

            this.applicationFrameworkVersion = Environment.Version + " @ " + os.Platform + " (" + (int)os.Platform + ")";

            this.applicationArchitecture = IntPtr.Size*8 + " bit";

            this.currentUICulture = System.Globalization.CultureInfo.CurrentUICulture.Name;
            this.currentCulture = System.Globalization.CultureInfo.CurrentCulture.Name;
        }

        private static FileVersionInfo GetFileVersionInfoFromCurrentProcess() {
            using(var proc = Process.GetCurrentProcess()) {
                return proc.MainModule.FileVersionInfo;
            }
        }

        public void FillEnvironmentInfo() {
            var envVars = new System.Xml.Linq.XElement("Environment");
            var folders = new System.Xml.Linq.XElement("Folders");

            foreach(var entry in Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine).OfType<System.Collections.DictionaryEntry>()) {
                var envVar = new System.Xml.Linq.XElement("var", entry.Value);
                envVar.Add(new System.Xml.Linq.XAttribute("key", entry.Key));
                envVars.Add(envVar);
            }

            foreach(
                var sf in
                (from f in Enum.GetValues(typeof(Environment.SpecialFolder)).Cast<Environment.SpecialFolder>()
                 orderby f.ToString() select f).Distinct()) {
                var folder = new System.Xml.Linq.XElement("folder", Environment.GetFolderPath(sf));
                folder.Add(new System.Xml.Linq.XAttribute("name", sf));
                folder.Add(new System.Xml.Linq.XAttribute("value", (int)sf));

                folders.Add(folder);
            }

            this.osEnvironment = envVars.ToString();
            this.specialFolders = folders.ToString();
        }

        public void FillExceptionInfo(Exception ex) {
            this.exceptionClass = ex.GetType().FullName;
            this.exceptionMessage = GetExceptionMessage(ex).ToString();

            var sb = new System.Text.StringBuilder();
            using(new SolriNix.Common.CultureInfoSwitcherWithBackup("en-US")) {
                GetStackTrace(ex, String.Empty, sb);
            }
            this.exceptionStacktrace = sb.ToString();

            sb = new System.Text.StringBuilder();
            var ser = new System.Runtime.Serialization.NetDataContractSerializer();
            try {
                using(var writer = System.Xml.XmlWriter.Create(sb, new System.Xml.XmlWriterSettings { Indent = true, OmitXmlDeclaration = true })) {
                    ser.WriteObject(writer, ex);
                }
            }
            #region catch
            catch (Exception ex2)
            {
                sb.AppendLine();
                sb.Append(ex2);
            }
            #endregion
            this.serializedException = sb.ToString();
        }

        private static IEnumerable<Exception> GetInnerExeptions(Exception ex) {
            return AbstractPfxHelpers.GetInnerExceptionsIfAggregateException(ex);
        }

        private static void GetStackTrace(Exception ex, string indent, System.Text.StringBuilder sb) {
            if(ex == null) {
                sb.AppendLine(indent + "!! null-Reference for parameter 'ex' !!");
                return;
            }

            foreach(var line in StringExtensions.GetAllLines(new StackTrace(ex, true).ToString())) {
                sb.AppendLine(indent + line);
            }

            int position = 1;
            var innerExceptions = GetInnerExeptions(ex).ToArray();
            foreach(var innerExcept in innerExceptions) {
                if(innerExcept != null) {
                    sb.AppendLine();
                    GetStackTrace(innerExcept, indent + String.Format(System.Globalization.CultureInfo.InvariantCulture, "  {0}|{1}  ", position++, innerExceptions.Length), sb);
                }
            }
        }

        /// <summary>
        /// Not allowed to do hard System.Configuration references inside SolriNix.Common
        /// </summary>
        public void FillPrimaryConnection(string connStrName) {
            try {
                var connStrSettings = System.Configuration.ConfigurationManager.ConnectionStrings[connStrName];
                this.primaryConnection = connStrSettings != null ? connStrSettings.ProviderName + ": " + connStrSettings.ConnectionString : "no connectionstring-entry: " + connStrName;
            } catch(Exception ex) {
                this.primaryConnection = ex.Message;
            }
        }

        /// <summary>
        /// Not allowed to do hard type references inside SolriNix.Common, since client can be 2010 and server can be 2008 and this would heavily break WCF-contract-compatibility
        /// </summary>
        public void FillPrimaryConnection<T>(Func<System.ServiceModel.ClientBase<T>> clientCreator) where T : class {
            try {
                var client = clientCreator();
                try {
                    this.primaryConnection = client.Endpoint.Address.Uri.AbsoluteUri;
                } finally {
                    DisposableHelpers.DisposeIfDisposableAndSetNull(ref client);
                }
            } catch(Exception ex) {
                this.primaryConnection = ex.Message;
            }
        }

        public void SetForcedReportApplicationDetails(string appDetails) {
            this.applicationDetails = appDetails;
            this.shortReport = "automatically forced to be sent";
            this.detailedReport = this.shortReport + Environment.NewLine + new StackFrame(1); // on purpose: ohne true!
        }

        public void ShortenTooLongFields() {
            ShortenString(ref loginUsername);
            ShortenString(ref machineName);
            ShortenString(ref machineOs);
            ShortenString(ref machineArchitecture);
            ShortenString(ref applicationName);
            ShortenString(ref applicationVersion);
            ShortenString(ref applicationVCSID, 100);
            ShortenString(ref applicationFrameworkVersion);
            ShortenString(ref applicationArchitecture);
            ShortenString(ref applicationUsername);
            ShortenString(ref exceptionClass);
            ShortenString(ref contactName);
            ShortenString(ref contactEmail);
            ShortenString(ref shortReport);
            ShortenString(ref installedUICulture, 16);
            ShortenString(ref currentUICulture, 16);
            ShortenString(ref currentCulture, 16);
        }

        private static void ShortenString(ref string input) {
            ShortenString(ref input, 400); // per default
        }
        private static void ShortenString(ref string input, int length) {
            if(input != null && input.Length > length) {
                input = input.Substring(0, length);
            }
        }
    }
}

namespace SolriNix.Common.BugServiceReference {
    using System.Runtime.Serialization;
using System;
    using System.Diagnostics;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [DebuggerStepThrough]
    public partial class CreateReportCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        public CreateReportCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public CreateReportResponse Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((CreateReportResponse)(this.results[0]));
            }
        }
    }
}

namespace SolriNix.Common.BugServiceReference {
    using System;
    
    
    /// <remarks/>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class BugServiceClient : System.ServiceModel.ClientBase<BugService>, BugService {
        
        private BeginOperationDelegate onBeginCreateReportDelegate;
        
        private EndOperationDelegate onEndCreateReportDelegate;
        
        private System.Threading.SendOrPostCallback onCreateReportCompletedDelegate;

        /// <remarks/>
        public BugServiceClient() {
        }
        
        /// <remarks/>
        public BugServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <remarks/>
        public BugServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public BugServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public BugServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <remarks/>
        public event System.EventHandler<CreateReportCompletedEventArgs> CreateReportCompleted;
        
        /// <remarks/>
        public CreateReportResponse CreateReport(CreateReportRequest request) {
            return base.Channel.CreateReport(request);
        }
        
        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginCreateReport(CreateReportRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginCreateReport(request, callback, asyncState);
        }
        
        /// <remarks/>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public CreateReportResponse EndCreateReport(System.IAsyncResult result) {
            return base.Channel.EndCreateReport(result);
        }
        
        private System.IAsyncResult OnBeginCreateReport(object[] inValues, System.AsyncCallback callback, object asyncState) {
            CreateReportRequest request = ((CreateReportRequest)(inValues[0]));
            return this.BeginCreateReport(request, callback, asyncState);
        }
        
        private object[] OnEndCreateReport(System.IAsyncResult result) {
            CreateReportResponse retVal = this.EndCreateReport(result);
            return new object[] {
                    retVal};
        }
        
        private void OnCreateReportCompleted(object state) {
            if ((this.CreateReportCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.CreateReportCompleted(this, new CreateReportCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        /// <remarks/>
        public void CreateReportAsync(CreateReportRequest request) {
            this.CreateReportAsync(request, null);
        }
        
        /// <remarks/>
        public void CreateReportAsync(CreateReportRequest request, object userState) {
            if ((this.onBeginCreateReportDelegate == null)) {
                this.onBeginCreateReportDelegate = new BeginOperationDelegate(this.OnBeginCreateReport);
            }
            if ((this.onEndCreateReportDelegate == null)) {
                this.onEndCreateReportDelegate = new EndOperationDelegate(this.OnEndCreateReport);
            }
            if ((this.onCreateReportCompletedDelegate == null)) {
                this.onCreateReportCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCreateReportCompleted);
            }
            base.InvokeAsync(this.onBeginCreateReportDelegate, new object[] {
                        request}, this.onEndCreateReportDelegate, this.onCreateReportCompletedDelegate, userState);
        }
    }
}
