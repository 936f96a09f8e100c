using System;
using System.ServiceModel;

namespace SolriNix.Common.BugServiceReference
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThrough]
    [MessageContract(IsWrapped = true, WrapperName = "CreateReportResponse", WrapperNamespace = "http://schemas.solrinix.de/publicservices")]
    public class CreateReportResponse
    {
        private readonly DateTime timestamp = DateTime.UtcNow;

        public CreateReportResponse()
        {
        }

        public CreateReportResponse(DateTime serverUtcTime, Int32 reportId, int? bugId, string workaround, string fixedInVersion)
        {
            this.serverUtcTime = serverUtcTime;
            this.reportId = reportId;
            this.bugId = bugId;
            this.workaround = workaround;
            this.fixedInVersion = fixedInVersion;
        }

        [MessageBodyMember(Namespace = "http://schemas.solrinix.de/publicservices", Order = 0)]
        public DateTime serverUtcTime;
        [MessageBodyMember(Namespace = "http://schemas.solrinix.de/publicservices", Order = 1)]
        public int reportId;
        [MessageBodyMember(Namespace = "http://schemas.solrinix.de/publicservices", Order = 2)]
        public int? bugId;
        [MessageBodyMember(Namespace = "http://schemas.solrinix.de/publicservices", Order = 3)]
        public string workaround;
        [MessageBodyMember(Namespace = "http://schemas.solrinix.de/publicservices", Order = 4)]
        public string fixedInVersion;

        public Boolean HasWalkaroundOrFix
        {
            get
            {
                return String.IsNullOrEmpty(this.workaround) == false
                    || String.IsNullOrEmpty(this.fixedInVersion) == false;
            }
        }

        public Boolean HasNoWalkaroundOrFix
        {
            get
            {
                return this.HasWalkaroundOrFix == false;
            }
        }

        public Boolean HasTimeProblem
        {
            get
            {
                return Math.Abs(this.TimeDiff.TotalMinutes) > this.MaxTimeDiffMinutes;
            }
        }

        public TimeSpan TimeDiff
        {
            get { return this.timestamp - this.serverUtcTime; }
        }

        public Double MaxTimeDiffMinutes
        {
            get { return MaxTimeDiffMinutesConst; }
        }

        private const Double MaxTimeDiffMinutesConst = 2;

        public CreateReportRequest Request { get; set; }

        public Int32 ReportIdP
        {
            get { return this.reportId; }
        }

        public Int32? BugIdP
        {
            get { return this.bugId; }
        }

        public string WorkaroundP
        {
            get { return this.workaround; }
        }

        public string FixedInVersionP
        {
            get { return this.fixedInVersion; }
        }
    }
}
