/*
 * Holds the state of one pass over incoming client text, shaped as an async state machine. The
 * public fields carry the resume state, the task builder and the call's two inputs. The private
 * fields keep every value that has to survive a suspension between awaits, grouped by the kind of
 * line being handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Localization;

using Alarmmonitor.Class;
using Alarmmonitor.Class.Alarm;
using Alarmmonitor.Class.SerialCom;
using Alarmmonitor.Class.Tetra;
using Alarmmonitor.Class.TCP;
using Alarmmonitor.Form;

namespace AlarmJobs
{
    internal partial class ClientRegistry
    {
        // Second copy of ProcessIncomingAsync (ClientRegistry.IncomingLines.cs) as a hand-written async state machine
        // without MoveNext; it stays out of the build (see the README).
        private sealed partial class MessageLineProcessor : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// State records where a resumed run continues, and Builder creates and completes the
            /// Task handed back to the caller.
            /// </summary>
            public int State;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;
            /// <summary>
            /// RequestId and Input are the call's arguments; all private fields below are filled
            /// while the pass runs.
            /// </summary>
            public string RequestId;
            public string Input;

            /// <summary>
            /// Lines and PendingLines are arrays of input lines, while LineIndex and CurrentLine
            /// keep the position inside them across a suspension.
            /// </summary>
            private string[] Lines;
            private string LoggedLine;
            private string[] PendingLines;
            private int LineIndex;
            private string CurrentLine;
            private bool IsRecent;
            private DateTime LastSent;
            private bool IsSuppressed;
            private bool PageSent;
            private bool AlertSent;
            private bool CallSent;
            private bool VoiceSent;
            private bool TonesSent;
            private bool StatusSent;
            private bool NotifySent;
            private string CommandArgs;
            private string CommandRequestId;
            /// <summary>
            /// The command, page and extended groups each keep a request, its result, a second
            /// result holder, and text and Base64 forms of the result.
            /// </summary>
            private PagerRequest CommandRequest;
            private PagerResult CommandResult;
            private string CommandResultText;
            private string CommandResultBase64;
            private PagerResult CommandResultHolder;
            private string CommandBody;
            private string MonitorSource;
            private FormMonitor.MessageType MonitorMessageType;
            private FormMonitor.MessageDirection MonitorDirection;
            private string MonitorText;
            private string MonitorTag;
            private string MonitorUser;
            private string MonitorSite;
            private string MonitorDevice;
            private string StateName;
            private string StateKey;
            private string StateValue;
            private string QueryText;
            private Version AppVersion;
            private string VersionText;
            private string LogPayload;
            private string[] ParsedParts;
            private string PagerId;
            private int PagerTimeout;
            private int ParsedTimeout;
            private string PagerMessage;
            private PagerRequest PageRequest;
            private PagerResult PageResult;
            private string PageLines;
            private string PageBase64;
            private PagerResult PageResultHolder;
            private string[] ExtendedParts;
            private string ExtendedId;
            private string ExtendedTarget;
            private bool RequireAck;
            /// <summary>
            /// OptionalDelay is nullable, so an absent delay stays distinct from a parsed zero.
            /// </summary>
            private int? OptionalDelay;
            private int ParsedDelay;
            private int ExtendedTimeoutMs;
            private int ParsedTimeoutMs;
            private string ExtendedMessage;
            private PagerRequest ExtendedRequest;
            private PagerResult ExtendedResult;
            private string ExtendedResultText;
            private string ExtendedResultBase64;
            private string ExtendedStatus;
            private PagerResult ExtendedResultHolder;
            /// <summary>
            /// There is one awaiter per awaited result type; it must be held in a field while
            /// suspended so the continuation can read the result.
            /// </summary>
            private System.Runtime.CompilerServices.TaskAwaiter<bool> BoolAwaiter;
            private System.Runtime.CompilerServices.TaskAwaiter<PagerResult> ResultAwaiter;
        }
    }
}
