/*
 * Lets a user at the credential prompt give a reason and ask a local agent, over a pipe, to
 * approve running something as administrator. LogonUI drives the tile through its interface
 * methods. GetSerialization and CommandLinkClicked send the request through SendAndCheckRequest,
 * which starts a background polling thread when the answer is not yet final; that thread asks the
 * agent again every few seconds and animates the feedback text. The shared currentRequest carries
 * the state (null, initial, pending, approved or denied), and that state decides what
 * GetSerialization returns and which fields GetFieldState shows. Once the request is approved with
 * an admin user name and password, GetSerialization packs them for the Negotiate package and hands
 * them to LogonUI. Field text lives in FieldStringValues, which LogonUI calls and the polling
 * thread share under a lock.
 */
using CredentialProvider.Interop;
using Telreria.Shared;
using Telreria.WindowsCredentialProvider;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using Windows.Interop;

namespace Telreria.WindowsCredentialProvider
{
    /// <summary>
    /// Exposed to COM under the ElevateTile GUID with no generated class interface, so callers
    /// reach it only through the interfaces it implements.
    /// </summary>
    [ComVisible(true)]
    [Guid(IDs.ElevateTile)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class WCPElevateTile : ICredentialProviderCredential
    {
        /// <summary>
        /// Logger supplied by the constructor and used by nearly every method, so it must not be
        /// null; the constructor logs through it right after assigning it.
        /// </summary>
        public BasicLogger Log;
        /// <summary>
        /// Set by SetSelected and cleared by SetDeselected to track whether LogonUI has this tile
        /// selected.
        /// </summary>
        public bool IsSelected;

        /// <summary>
        /// Field IDs double as list positions: GetStringValue and GetCheckboxValue index Fields
        /// with them, so the descriptors in Fields must stay in this order.
        /// </summary>
        const int IndexTileImage = 0;
        const int IndexTitle = 1;
        const int IndexReason = 2;
        const int IndexSubmit = 3;
        const int IndexRequest = 4;
        const int IndexFeedbackText = 5;
        const int IndexNoToExitText = 6;

        /// <summary>
        /// Icon value returned by the agent's branding pipe; it stays null if branding fails, and
        /// GetBitmapValue passes it to LoadIconOrFallback either way.
        /// </summary>
        private string ElevateIcon;

        
        /// <summary>
        /// The polling thread calls into the LogonUI events callback, so PollingFunction
        /// initializes COM on that thread and pairs this call with CoUninitialize in its finally
        /// block.
        /// </summary>
        [DllImport("ole32.dll", ExactSpelling = true)]
        internal static extern int CoInitializeEx(IntPtr pvReserved, uint dwCoInit);
        [DllImport("ole32.dll", ExactSpelling = true)]
        internal static extern void CoUninitialize();

        /// <summary>
        /// Only the multithreaded flag is used, by PollingFunction.
        /// </summary>
        internal const uint COINIT_MULTITHREADED = 0x0;
        internal const uint COINIT_APARTMENTTHREADED = 0x2;

        /// <summary>
        /// Owning provider; Update forwards to it once a request reaches a final status.
        /// </summary>
        private readonly WCPElevate windowsCredentialProvider;
        /// <summary>
        /// Scenario LogonUI created the tile for; it is only stored and logged here.
        /// </summary>
        private readonly _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario;
        /// <summary>
        /// Callback LogonUI hands to Advise; it is null before Advise and after UnAdvise, and
        /// SetStringValueAndUpdate skips pushing text while it is null.
        /// </summary>
        private ICredentialProviderCredentialEvents credentialProviderCredentialEvents;

        /// <summary>
        /// Current text per field ID, which takes precedence over the labels in Fields. Reason is
        /// seeded with an empty string so GetSerialization and SendAndCheckRequest can index it
        /// without a missing-key exception; SetStringValue adds other IDs as they are written.
        /// </summary>
        public Dictionary<uint, string> FieldStringValues = new Dictionary<uint, string>()
        {
            { IndexReason, "" }
        };

        /// <summary>
        /// Volatile because the polling thread reads it while LogonUI threads clear it in
        /// StopThread. PollingFunction's finally also resets it, so a later SendAndCheckRequest can
        /// start a new thread.
        /// </summary>
        private volatile bool Poll;
        /// <summary>
        /// Set only when SendAndCheckRequest starts polling; StopThread joins it and sets it back
        /// to null.
        /// </summary>
        private Thread PollingThread;
        /// <summary>
        /// When true, SetSelected asks for automatic logon whatever the request state.
        /// </summary>
        private bool AutoResponseApproved;

        /// <summary>
        /// Request state shared by all methods. It is null until the first send, is replaced by
        /// each parsed agent answer, and is set back to null once approved credentials have been
        /// taken.
        /// </summary>
        private RESTData.ElevateRequest currentRequest;


        /// <summary>
        /// Descriptors for the seven fields in ID order, so each entry's list index equals its
        /// dwFieldID; pszLabel is the text GetStringValue returns when FieldStringValues has no
        /// entry for that ID.
        /// </summary>
        public List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> Fields = new List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>()
        {
            new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE,
                dwFieldID = IndexTileImage,
                pszLabel = "",
                guidFieldType = SPECIAL_GUID.CPFG_CREDENTIAL_PROVIDER_LOGO
            },
            new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT,
                dwFieldID = IndexTitle ,
                pszLabel = "Request Permission with DorriRia (" + Consts.Version +")",
            },
            new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT,
                dwFieldID = IndexReason,
                pszLabel = "Why does this need to run as Administrator?",

            },
            new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON,
                dwFieldID = IndexSubmit,
                pszLabel = "Submit"
            },
            new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK,
                dwFieldID = IndexRequest,
                pszLabel = "Request Permission"
            },
            new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT,
                dwFieldID = IndexFeedbackText,
                pszLabel = ""
            },
            new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR()
            {
                cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT,
                dwFieldID = IndexNoToExitText,
                pszLabel = "Click No to exit"
            }
        };

        /// <summary>
        /// Frames PollingFunction appends to the waiting text, one per 250 ms pass. A dash segment
        /// moves right to a bar and back, so cycling through the 27 entries makes it bounce.
        /// </summary>
        public string[] PollingAnimation = new string[] {
            "---         ",
            " ---        ",
            "  ---       ",
            "   ---      ",
            "    ---     ",
            "     ---    ",
            "      ---   ",
            "       ---  ",
            "        --- ",
            "         --|",
            "          -|",
            "           |",
            "          -|",
            "         --|",
            "        --- ",
            "       ---  ",
            "      ---   ",
            "     ---    ",
            "    ---     ",
            "   ---      ",
            "  ---       ",
            " ---        ",
            "|--         ",
            "|-          ",
            "|           ",
            "|-          ",
            "|--         ",
        };

        /// <summary>
        /// FetchAndApplyBranding runs synchronously here, so building the tile waits on two pipe
        /// exchanges, each given a 5000 ms timeout.
        /// </summary>
        public WCPElevateTile(WCPElevate windowsCredentialProvider, _CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario, BasicLogger log, bool AutoResponseApproved)
        {
            this.Log = log;
            Log.Log($"WCPTileUAC init: {usageScenario}.", BasicLogger.LogLevels.Unspecified);
            this.windowsCredentialProvider = windowsCredentialProvider;
            this.usageScenario = usageScenario;
            this.AutoResponseApproved = AutoResponseApproved;
            FetchAndApplyBranding();
        }

        /// <summary>
        /// Called after SendAndCheckRequest reports a final approved or denied answer.
        /// </summary>
        private void Update()
        {
            this.windowsCredentialProvider.Update();
        }

        /// <summary>
        /// Body of the background thread that SendAndCheckRequest starts. Each pass advances the
        /// animation and sleeps. It then leaves the loop if Poll is cleared or currentRequest is
        /// null; while the status is pending, it asks the agent again every send_loop_count passes.
        /// </summary>
        public void PollingFunction()
        {
            try
            {
                CoInitializeEx(IntPtr.Zero, COINIT_MULTITHREADED);

                Log.Log($"PollingFunction Started Poll({Poll}).", BasicLogger.LogLevels.Unspecified);
                // Worked numbers: max_loops = 300 * 1000 / 250 = 1200 passes (about five minutes),
                // and send_loop_count = 3000 / 250 = 12, so the agent is asked again roughly every
                // three seconds.
                int waittime = 250;
                int send_interval = 3000;

                int max_polling_seconds = 60 * 5;
                int max_loops = max_polling_seconds * 1000 / waittime;
                
                int send_loop_count = send_interval / waittime;

                int loop = 0; 
                int animation_count = 0;

                // loop++ is a post-increment, so the limit test uses the old value and the body
                // sees loop from 1 to 1200; the first re-send happens when loop is 12.
                while (Poll && loop++ < max_loops)
                {
                    try
                    {
                        // The counter advances before it is used, so the first frame shown is
                        // index 1, and index 0 only appears after the counter wraps at 27.
                        animation_count++;
                        if (animation_count >= PollingAnimation.Length)
                        {
                            animation_count = 0;
                        }
                        // Any exception from updating the feedback field is swallowed so a display
                        // failure does not stop polling.
                        SetStringValueAndUpdate(IndexFeedbackText, "Waiting for response " + PollingAnimation[animation_count]);
                    }
                    catch (Exception ex) { }

                    try
                    {
                        // Sleeping before the checks means a StopThread that clears Poll during
                        // the wait is seen straight away.
                        Thread.Sleep(waittime);
                        // Only continue to poll if the thread should exist (not reset) and the currentRequest still exists.
                        if (!Poll)
                        {
                            Log.Log("Exiting PollingFunction due to Poll false.", BasicLogger.LogLevels.Unspecified);
                            break;
                        }
                        if (this.currentRequest == null)
                        {
                            Log.Log("Exiting PollingFunction due to currentRequest == null.", BasicLogger.LogLevels.Unspecified);
                            break;
                        }
                        Log.Log($"PollingFunction currentRequest.Status({this.currentRequest.Status}).", BasicLogger.LogLevels.Unspecified);

                        // Only pending requests are sent again; for any other status the loop
                        // keeps animating until Poll is cleared or the pass limit is reached.
                        if (this.currentRequest.Status == Consts.ElevateRequestStatus.pending)
                        {
                            // Only send a response check every X loops
                            if (loop % send_loop_count == 0)
                            {
                                // True means the agent answered approved or denied; Update lets
                                // the provider react, and the loop ends.
                                if (SendAndCheckRequest())
                                {
                                    Update();
                                    break; // SendAndCheckRequest updated this.currentRequest.Status so we can exit.
                                }
                            }
                        }
                    }
                    catch (ThreadAbortException ex)
                    {
                        // Raised when StopThread calls Abort because the thread did not end within
                        // its roughly one-second grace period.
                        Log.Log("PollingFunction exiting due to ThreadAbortException", BasicLogger.LogLevels.Unspecified);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions are logged, and the loop moves on to its next pass.
                        Log.Log($"PollingThread exception: {ex}", BasicLogger.LogLevels.Unspecified);
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including the pass limit. Clearing Poll lets
                // SendAndCheckRequest start a fresh thread on the next non-final answer.
                CoUninitialize();

                Poll = false;
            }
        }

        /// <summary>
        /// One round trip to the agent. If there is no request yet, it builds an initial one from
        /// the reason text; it then sends currentRequest as JSON and replaces it with the parsed
        /// answer. Returns true only for approved or denied; any other parsed answer starts polling
        /// if no thread is running. Exceptions and null answers are logged and return false.
        /// </summary>
        public bool SendAndCheckRequest()
        {
            string message = "";
            try
            {
                // Each call opens a new pipe client, and the using block disposes it before the
                // answer is parsed.
                using (TwoPipeClient tpc = new TwoPipeClient(Consts.AgentPipeNameElevate))
                {
                    if (this.currentRequest == null)
                    {
                        Log.Log("Pipe: Asking initial.", BasicLogger.LogLevels.Unspecified);
                        // The reason is captured only when the first request is built; re-asks
                        // resend the same object, so later edits to the reason field are not sent.
                        currentRequest = new RESTData.ElevateRequest()
                        {
                            Reason = FieldStringValues[IndexReason],
                            Status = Consts.ElevateRequestStatus.initial,
                        };
                    }
                    else
                    {
                        Log.Log("Pipe: Asking again.", BasicLogger.LogLevels.Unspecified);
                    }

                    var jsonToSend = JSON.Serialize(currentRequest);
                    // Waits for the agent's JSON reply, with 5000 passed as the timeout.
                    message = tpc.SendAndReceive(jsonToSend, 5000);

                    Log.Log($"Pipe: Response received ({message?.Length ?? 0} characters).", BasicLogger.LogLevels.Unspecified);
                }

                var response = JSON.Deserialize<RESTData.ElevateRequest>(message);
                if (response != null)
                {
                    Log.Log("Checking agentresponse.", BasicLogger.LogLevels.Unspecified);
                    // The answer replaces the whole request object, so fields such as
                    // AdminUserName and AdminPassword arrive this way for GetSerialization to
                    // read.
                    currentRequest = response;
                    Log.Log($"Pipe: Response status({response.Status}) with Message({response.Message})", BasicLogger.LogLevels.Unspecified);
                    if (response.Status == Consts.ElevateRequestStatus.approved)
                    {
                        SetStringValueAndUpdate(IndexFeedbackText, "Request approved: " + response.Message);
                        return true;
                    }
                    if (response.Status == Consts.ElevateRequestStatus.denied)
                    {
                        SetStringValueAndUpdate(IndexFeedbackText, "Request denied: " + response.Message);
                        return true;
                    }

                    // Send started and we're not polling, start polling...
                    if (!Poll)
                    {
                        // Poll is set before the thread starts so its loop condition holds on the
                        // first check.
                        Poll = true;
                        Log.Log("Starting Thread", BasicLogger.LogLevels.Unspecified);
                        PollingThread = new Thread(PollingFunction);
                        // A background thread does not keep the host process alive on its own.
                        PollingThread.IsBackground = true;
                        PollingThread.Start();
                    }
                }
                else
                {
                    // An answer that deserializes to null leaves currentRequest and polling
                    // unchanged.
                    Log.Log($"Pipe: Invalid Response ({message?.Length ?? 0} characters).", BasicLogger.LogLevels.Unspecified);
                }

            }
            catch (Exception ex)
            {
                // Any exception from the pipe or from JSON parsing is logged with the reply length
                // and yields false; an initial request built above stays in currentRequest.
                Log.Log($"Exception `{ex}`, JSON length: {message?.Length ?? 0}.", BasicLogger.LogLevels.Unspecified);
            }

            return false;
        }

        /// <summary>
        /// A null argument is accepted and leaves any earlier callback in place.
        /// </summary>
        public int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            Log.LogMethodCall();

            if (null != pcpce)
            {
                credentialProviderCredentialEvents = pcpce;
                // The one reference GetIUnknownForObject adds is held until UnAdvise, which
                // releases it, so the two calls must stay paired.
                Marshal.GetIUnknownForObject(pcpce);
            }

            return HResultValues.S_OK;
        }

        /// <summary>
        /// After this call, SetStringValueAndUpdate still stores text but no longer pushes it to
        /// LogonUI.
        /// </summary>
        public int UnAdvise()
        {
            Log.LogMethodCall();

            if (null != credentialProviderCredentialEvents)
            {
                // Releases the reference this call adds and the one Advise holds.
                IntPtr unknown = Marshal.GetIUnknownForObject(credentialProviderCredentialEvents);
                Marshal.Release(unknown);
                Marshal.Release(unknown);
                credentialProviderCredentialEvents = null;
            }

            return HResultValues.S_OK;
        }

        public int SetSelected(out int pbAutoLogon)
        {
            // This happens when the tile is 'selected'. Aka highlighted
            Log.LogMethodCall();

            IsSelected = true;

            // Example: with AutoResponseApproved false and currentRequest pending, pbAutoLogon is
            // 0; once the agent has answered approved, it becomes 1 and asks for automatic logon.
            if (AutoResponseApproved)
            {
                Log.Log("AutoResponse already approved", BasicLogger.LogLevels.Unspecified);
                pbAutoLogon = 1;
            }
            else
            {
                Log.Log($"Existing Response ({this.currentRequest?.Status})", BasicLogger.LogLevels.Unspecified);
                // Only select to logon automatically when the request is approved
                pbAutoLogon = this.currentRequest?.Status == Consts.ElevateRequestStatus.approved ? 1 : 0;
            }

            Log.LogParameter(nameof(pbAutoLogon), pbAutoLogon);
            return HResultValues.S_OK;
        }

        public int SetDeselected()
        {
            Log.LogMethodCall();

            IsSelected = false;

            return HResultValues.S_OK;
        }

        /// <summary>
        /// Every field starts out shown only in the selected tile and not interactive; the title is
        /// the one exception that is shown in both tile states.
        /// </summary>
        public int GetFieldState(uint dwFieldID,
                         out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs,
                         out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
            pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;

            // When the request is denied, the branch below hides the title again, together with
            // the reason, submit and command link fields.
            if (dwFieldID == IndexTitle)
            {
                pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH; // Yes, sometimes you need this on every tile.
            }

            // In the denied state, we want to show the reason for the denial, and the "no to exit" text.
            // In all other states, we want to hide those fields.
            if (this.currentRequest?.Status == Consts.ElevateRequestStatus.denied)
            {
                if (dwFieldID == IndexTileImage || dwFieldID == IndexFeedbackText || dwFieldID == IndexNoToExitText)
                {
                    pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
                }
                else
                {
                    pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                }
            }
            else
            {
                // 'No to Exit' only shown when denied.
                if (dwFieldID == IndexNoToExitText)
                {
                    pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                }
            }

            return HResultValues.S_OK;
        }

        /// <summary>
        /// FieldStringValues takes precedence over the descriptor label. An ID beyond the seven
        /// descriptors yields an empty string, and S_OK is returned for any ID.
        /// </summary>
        public int GetStringValue(uint dwFieldID, out string ppsz)
        {
            Log.LogMethodCall();

            Log.LogParameter(nameof(dwFieldID), dwFieldID);

            ppsz = string.Empty;

            // The lock takes the whole if/else below as its body and shares the object with
            // SetStringValue, so reads and writes from different threads don't overlap.
            lock (this.FieldStringValues)
            if (this.FieldStringValues.ContainsKey(dwFieldID))
            {
                ppsz = this.FieldStringValues[dwFieldID];
            }
            else if (dwFieldID < this.Fields.Count)
            {
                ppsz = this.Fields[(int)dwFieldID].pszLabel;
            }

            Log.LogParameter(nameof(ppsz), ppsz);

            return HResultValues.S_OK;
        }

        public void SetStringValueAndUpdate(uint dwFieldID, string psz)
        {
            Log.LogMethodCall();
            Log.LogParameter(nameof(dwFieldID), dwFieldID);
            Log.LogParameter(nameof(psz), psz);


            // Comparing through GetStringValue means an unset field is compared with its
            // descriptor label, so writing a label's own text changes nothing.
            this.GetStringValue(dwFieldID, out var existingValue);

            // If the value is the same, do not update (This is important for the feedback text, which is updated frequently.)
            if (existingValue != psz)
            {
                this.SetStringValue(dwFieldID, psz);

                // The value is stored first and then pushed to LogonUI only when Advise has
                // supplied a callback; without one, later GetStringValue calls still return it.
                this.credentialProviderCredentialEvents?.SetFieldString(this, dwFieldID, psz);

                
            }
        }

        /// <summary>
        /// Called by LogonUI when the user edits a text field such as the reason box, and
        /// internally for the title and feedback text.
        /// </summary>
        public int SetStringValue(uint dwFieldID, string psz)
        {
            Log.LogMethodCall();
            Log.LogParameter(nameof(dwFieldID), dwFieldID);
            Log.LogParameter(nameof(psz), psz);


            // LogonUI and the polling thread both set fields, so the dictionary is locked.
            lock (this.FieldStringValues)
            if (!this.FieldStringValues.ContainsKey(dwFieldID))
            {
                this.FieldStringValues.Add(dwFieldID, psz);
            }
            else
            {
                this.FieldStringValues[dwFieldID] = psz;
            }

            return HResultValues.S_OK;
        }

        /// <summary>
        /// None of the fields is a checkbox. It reports unchecked with the label at dwFieldID,
        /// indexing Fields directly, so an ID past the last descriptor makes the list indexer throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public int GetCheckboxValue(uint dwFieldID,
                            out int pbChecked,
                            out string ppszLabel)
        {
            Log.LogMethodCall();
            Log.LogParameter(nameof(dwFieldID), dwFieldID);

            pbChecked = 0;
            ppszLabel = this.Fields[(int)dwFieldID].pszLabel;
            

            Log.LogParameter(nameof(pbChecked), pbChecked);
            Log.LogParameter(nameof(ppszLabel), ppszLabel);

            return HResultValues.S_OK;
        }
        /// <summary>
        /// The value is logged but not stored.
        /// </summary>
        public int SetCheckboxValue(uint dwFieldID,
                            int bChecked)
        {
            Log.LogMethodCall();
            Log.LogParameter(nameof(dwFieldID), dwFieldID);
            Log.LogParameter(nameof(bChecked), bChecked);

            return HResultValues.S_OK;
        }

        /// <summary>
        /// The status blocks below are checked in sequence against currentRequest. A call that
        /// sends the initial request, or asks again about a pending one, returns S_OK with its wait
        /// text; the polling thread picks up the answer. Any path that reaches the end returns
        /// CPGSR_NO_CREDENTIAL_NOT_FINISHED, which keeps the prompt open.
        /// </summary>
        public int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
                            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
                            out string ppszOptionalStatusText,
                            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Log.LogMethodCall();

            try
            {
                // A blank reason is only logged; the request still goes out with an empty Reason.
                if (string.IsNullOrWhiteSpace(this.FieldStringValues[IndexReason]))
                {
                    Log.Log("No reason given by user (continuing anyway)", BasicLogger.LogLevels.Unspecified);
                }

                // A request still at initial, for example because no answer has arrived yet, is
                // sent again along the same path as a new one.
                if ((currentRequest == null) || (currentRequest?.Status == Consts.ElevateRequestStatus.initial))
                {
                    Log.Log("Sending Request", BasicLogger.LogLevels.Unspecified);
                    SendAndCheckRequest();

                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                    pcpcs = default;
                    ppszOptionalStatusText = "Request sent, please wait...";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                    return HResultValues.S_OK;
                }


                // If the requests status is pending, wait...
                if (this.currentRequest?.Status == Consts.ElevateRequestStatus.pending)
                {
                    // Asks again straight away when the user submits, alongside the polling
                    // thread's periodic checks.
                    SendAndCheckRequest();

                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                    pcpcs = default;
                    ppszOptionalStatusText = "Still waiting for response...";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                    return HResultValues.S_OK;
                }

                if (this.currentRequest?.Status == Consts.ElevateRequestStatus.approved)
                {
                    // The request is final, so the polling thread is stopped before the
                    // credentials are used.
                    StopThread();

                    // Otherwise, the request is approved
                    if ((string.IsNullOrEmpty(this.currentRequest.AdminUserName)) || (string.IsNullOrEmpty(this.currentRequest.AdminPassword)))
                    {
                        Log.Log("No credentials supplied after approval", BasicLogger.LogLevels.Unspecified);

                        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                        pcpcs = default;
                        ppszOptionalStatusText = "Credentials not supplied after approval.";
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                        return HResultValues.S_OK;
                    }

                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                    pcpcs = default;

                    string username = this.currentRequest.AdminUserName;
                    string password = this.currentRequest.AdminPassword;

                    // Cleared before packing, so the next GetSerialization starts a fresh request
                    // instead of reusing these credentials, even if packing fails.
                    currentRequest = null; // Reset the state for next time...

                    // Box UserName as domain (local) or username@domain
                    if (!username.Contains("\\") && !username.Contains("@"))
                    {
                        // Example: on a machine named PC1, admin becomes PC1\admin, while
                        // CORP\admin or admin@corp are left unchanged.
                        username = Environment.MachineName + "\\" + username;
                    }

                    Log.Log($"username : ({username})", BasicLogger.LogLevels.Unspecified);

                    // Two-call sizing: the first call gets a zero-sized buffer and packsize 0 and
                    // is expected to fail while reporting the needed size; the buffer is then
                    // reallocated at that size and the call is repeated.
                    int packsize = 0;
                    IntPtr packedbuffer = Marshal.AllocCoTaskMem(0);
                    if (!PInvoke.CredPackAuthenticationBuffer(0, username, password, packedbuffer, ref packsize))
                    {
                        Marshal.FreeCoTaskMem(packedbuffer);

                        packedbuffer = Marshal.AllocCoTaskMem(packsize);

                        // On success, the packed buffer is handed to LogonUI through
                        // rgbSerialization and is not freed here.
                        if (PInvoke.CredPackAuthenticationBuffer(0, username, password, packedbuffer, ref packsize))
                        {
                            ppszOptionalStatusText = string.Empty;
                            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;
                            // The serialization names this provider's Elevate class ID and the
                            // Negotiate package ID that RetrieveNegotiateAuthPackage looks up.
                            pcpcs.clsidCredentialProvider = Guid.Parse(IDs.Elevate);
                            pcpcs.rgbSerialization = packedbuffer;
                            pcpcs.cbSerialization = (uint)packsize;

                            
                            RetrieveNegotiateAuthPackage(out var authPackage);
                            pcpcs.ulAuthenticationPackage = authPackage;
                            return HResultValues.S_OK;
                        }

                        Log.Log("Failed to pack credentials", BasicLogger.LogLevels.Unspecified);
                        ppszOptionalStatusText = "Failed to pack credentials";
                        pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                        // A second packing failure returns E_FAIL with an error icon;
                        // currentRequest is already null, so the next submit begins a new request.
                        return HResultValues.E_FAIL;
                    }
                }

                // If the request was denied, there are no credentials to serialise
                if (this.currentRequest?.Status == Consts.ElevateRequestStatus.denied)
                {
                    // Polling stops, but currentRequest stays denied, so GetFieldState keeps
                    // showing only the image, feedback and exit text, and later submits come back
                    // to this branch.
                    StopThread();
                    
                    Log.Log("Request denied", BasicLogger.LogLevels.Unspecified);
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                    pcpcs = default;
                    ppszOptionalStatusText = "Your request was denied.";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                    return HResultValues.S_OK;
                }
            }
            catch(Exception ex)
            {
                // After an exception, control falls through to the closing response below.
                Log.Log($"Error during GetSerialization: {ex}", BasicLogger.LogLevels.Unspecified);
            }
            // Reached after an exception or for a status none of the blocks above handles; the
            // prompt stays open and E_NOTIMPL is returned.
            Log.Log("CPGSR_NO_CREDENTIAL_NOT_FINISHED", BasicLogger.LogLevels.Unspecified);
            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
            pcpcs = default;
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            return HResultValues.E_NOTIMPL;
        }

        public int ReportResult(int ntsStatus,
                        int ntsSubstatus,
                        out string ppszOptionalStatusText,
                        out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            // This function is called only after GetSerialization returns S_OK, then LogonUI tries to do Logon
            Log.LogMethodCall();

            // Nothing is reported for the logon result: no text, no icon, and E_NOTIMPL.
            ppszOptionalStatusText = string.Empty;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            return HResultValues.E_NOTIMPL;
        }

        /// <summary>
        /// Opens an untrusted LSA connection, looks up the ID of the Negotiate package, then
        /// deregisters the handle. Returns the lookup's status as an int; GetSerialization uses
        /// only the authPackage out value.
        /// </summary>
        private int RetrieveNegotiateAuthPackage(out uint authPackage)
        {
            Log.LogMethodCall();

            uint returnValue = PInvoke.LsaConnectUntrusted(out var lsaHandle);

            // The using block disposes the wrapper once the lookup has run.
            using (var name = new PInvoke.LsaStringWrapper("Negotiate"))
            {
                returnValue = PInvoke.LsaLookupAuthenticationPackage(lsaHandle, ref name._string, out authPackage);
                Log.Log($"Found '{name}' package: id={authPackage} status={returnValue}", BasicLogger.LogLevels.Unspecified);
            }

            PInvoke.LsaDeregisterLogonProcess(lsaHandle);

            return (int)returnValue;
        }

        /// <summary>
        /// Clears Poll, then checks up to ten times at 100 ms intervals (about a second) for the
        /// thread to end on its own. If it is still running, it is aborted; either way it is joined
        /// before the reference is dropped. Does nothing when no thread was started.
        /// </summary>
        public void StopThread()
        {
            Log.LogMethodCall();

            if (PollingThread != null)
            {
                Poll = false;
                for (int i = 0; i < 10; i++)
                {
                    if (!PollingThread.IsAlive)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }

                if (PollingThread.IsAlive)
                {
                    PollingThread.Abort();
                }

                // A thread that already ended by itself, with Poll cleared in its finally, returns
                // from Join at once.
                PollingThread.Join();
                PollingThread = null;
            }
        }
        




        /// <summary>
        /// Asks the agent's branding pipe for a company name and an icon over one connection. On
        /// any exception both are left unset, the failure is logged, and the default title label
        /// remains.
        /// </summary>
        public void FetchAndApplyBranding()
        {
            Log.Log("Querying Agent for branding information.", BasicLogger.LogLevels.Unspecified);
            string companyName = null;
            try
            {
                using (TwoPipeClient client = new TwoPipeClient(Consts.AgentPipeNameBranding))
                {
                    companyName = client.SendAndReceive(Consts.Branding.CompanyName, 5000);
                    ElevateIcon = client.SendAndReceive(Consts.Branding.ElevateIcon, 5000);
                }
            } catch(Exception ex)
            {
                Log.Log("Failed to receive branding information from Agent. Continuing...", BasicLogger.LogLevels.Error);
                Log.Log($"Caused by: {ex}", BasicLogger.LogLevels.Trace);
            }

            if (!string.IsNullOrWhiteSpace(companyName))
            {
                // Stored with SetStringValue, which does not notify LogonUI; this is called from
                // the constructor, before Advise can have supplied a callback.
                this.SetStringValue(IndexTitle, "Request Permission from " + companyName + " (" + Consts.Version + ")");
            }
        }



        /// <summary>
        /// Suffix of the embedded image resource, passed to LoadIconOrFallback together with
        /// ElevateIcon.
        /// </summary>
        private const string TileImageResourceNameSuffix = "DorriRia.Windows.dorriria_logo_white.png";
        /// <summary>
        /// phbmp points to the caller's bitmap handle slot and is written with Marshal.WriteIntPtr.
        /// A null slot is rejected, and any field other than the tile image gets a zero handle and
        /// E_INVALIDARG.
        /// </summary>
        public int GetBitmapValue(uint dwFieldID,
                          [Out] IntPtr phbmp)
        {
            Log.LogMethodCall();
            Log.LogParameter(nameof(dwFieldID), dwFieldID);

            if (phbmp == IntPtr.Zero)
            {
                return HResultValues.E_INVALIDARG;
            }

            if (dwFieldID != IndexTileImage)
            {
                Marshal.WriteIntPtr(phbmp, IntPtr.Zero);

                return HResultValues.E_INVALIDARG;
            }

            int rc;
            if (dwFieldID == IndexTileImage)
            {
                // If loading throws, the slot gets a zero handle and the method returns E_FAIL, so
                // the caller never sees a stale value.
                try
                {
                    IntPtr tileIcon = WCP_Bitmap.LoadIconOrFallback(ElevateIcon, TileImageResourceNameSuffix, 128);

                    Marshal.WriteIntPtr(phbmp, tileIcon);

                    rc = HResultValues.S_OK;
                }
                catch (Exception ex)
                {
                    Log.Log($"Error loading tile image bitmap: {ex}", BasicLogger.LogLevels.Unspecified);

                    Marshal.WriteIntPtr(phbmp, IntPtr.Zero);

                    rc = HResultValues.E_FAIL;
                }
            }
            else
            {
                return HResultValues.E_NOTIMPL;
            }




            return rc;
        }

        /// <summary>
        /// Handles the Request Permission link the same way for any field ID: one send, and Update
        /// only when the answer is already final.
        /// </summary>
        public int CommandLinkClicked(uint dwFieldID)
        {
            Log.LogMethodCall();
            Log.LogParameter(nameof(dwFieldID), dwFieldID);


            if (SendAndCheckRequest())
            {
                Update();
            }


            return HResultValues.S_OK;
        }

        /// <summary>
        /// No field is a combo box, so the three combo box methods return E_NOTIMPL, with zeroed or
        /// empty outputs where they have any.
        /// </summary>
        public int SetComboBoxSelectedValue(uint dwFieldID,
                                    uint dwSelectedItem)
        {
            return HResultValues.E_NOTIMPL;
        }

        public int GetComboBoxValueAt(uint dwFieldID,
                              uint dwItem,
                              out string ppszItem)
        {
            ppszItem = string.Empty;
            return HResultValues.E_NOTIMPL;
        }

        public int GetComboBoxValueCount(uint dwFieldID,
                                 out uint pcItems,
                                 out uint pdwSelectedItem)
        {
            pcItems = 0;
            pdwSelectedItem = 0;
            return HResultValues.E_NOTIMPL;
        }

        /// <summary>
        /// Places the Submit button next to the reason edit field; any other ID gets 0 and
        /// E_INVALIDARG.
        /// </summary>
        public int GetSubmitButtonValue(uint dwFieldID,
                                out uint pdwAdjacentTo)
        {
            Log.LogMethodCall();
            Log.LogParameter(nameof(dwFieldID), dwFieldID);

            if (dwFieldID == IndexSubmit)
            {
                pdwAdjacentTo = IndexReason;
                Log.LogParameter(nameof(pdwAdjacentTo), pdwAdjacentTo);

                return HResultValues.S_OK;
            }
            else
            {
                pdwAdjacentTo = 0;
                Log.LogParameter(nameof(pdwAdjacentTo), pdwAdjacentTo);

                return HResultValues.E_INVALIDARG;
            }
        }
    }
}
