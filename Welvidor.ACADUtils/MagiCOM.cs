using MagiComSrv;
using Welvidor.Utils;
using System;
using System.Xml;

namespace Welvidor.ACADUtils
{
    public class MagiCOM
    {
        /// <summary>
        /// Attaches to the MagiCAD instance already running in this process space; nothing is
        /// started here. Both interface fields are cast from the same COM object, so mMc202107
        /// stays null when the running version does not expose the newer interface.
        /// </summary>
        public MagiCOM()
        {
            try
            {
                object instance;
                // The lock is static, so creating the COM connection is serialized with every call
                // made through any other MagiCOM instance.
                lock (mLockObject)
                {
                    instance = System.Runtime.InteropServices.Marshal.GetActiveObject("MagiComSrv.MagiCAD");
                }
                mMc = instance as IMagiCAD201104;
                mMc202107 = instance as IMagiCAD202107;
            }
            catch (Exception)
            {
                // Any failure while attaching leaves the wrapper unloaded; IsLoaded and
                // McComInstanceCreated then report false.
                mMc = null;
            }

            // Runs after the attach attempt so that a failed attach records "MagiCAD is not
            // loaded" as the last call string. The wrapper is still made; IsLoaded then reports
            // false, and each call to MagiCAD throws.
            try
            {
                CheckLoaded();
            }
            catch (Welvidor.Utils.ApplicationException)
            {
            }
        }

        // Adds calls to debug string. Disabled by default because the strings need memory
        public bool TrackCalls
        {
            get => mTrackCalls;
            set
            {
                // Switching any of the three logging flags off clears the stored call string, even
                // if another flag is still on.
                if (!value)
                {
                    mCallTrackerStr = string.Empty;
                }
                mTrackCalls = value;
            }
        }

        // Adds calls to debug string only when there is an exception. 
        // Enabled by default
        public bool LogErrors
        {
            get => mLogErrors;
            set
            {
                if (!value)
                {
                    mCallTrackerStr = string.Empty;
                }
                mLogErrors = value;
            }
        }

        /// <summary>
        /// Reports the same condition as IsLoaded: only the base interface is checked, not the
        /// newer one.
        /// </summary>
        public bool McComInstanceCreated
        {
            get => mMc != null;
        }

        // Adds calls to debug string. Disabled by default because the strings need memory
        public bool LogEverything
        {
            get => mLogEverything;
            set
            {
                if (!value)
                {
                    mCallTrackerStr = string.Empty;
                }
                mLogEverything = value;
            }
        }

        public bool IsLoaded()
        {
            return mMc != null;
        }

        /// <summary>
        /// True only when the running instance exposed the newer interface at construction time.
        /// GetDatasetStreamAsBase64 relies on it.
        /// </summary>
        public bool Is2022UR1OrNewerLoaded()
        {
            return mMc202107 != null;
        }

        /// <summary>
        /// The apiVersion value picks which interface field is checked. Any value other than 201104
        /// or 202107 leaves check_failed true, so it is reported as not loaded.
        /// </summary>
        private void CheckLoaded(int apiVersion = 201104)
        {
            bool check_failed = true;

            switch (apiVersion)
            {
                case 201104:
                    check_failed = !IsLoaded();
                    break;
                case 202107:
                    check_failed = !Is2022UR1OrNewerLoaded();
                    break;
            }

            if (check_failed)
            {
                mCallTrackerStr = "MagiCAD is not loaded";
                throw new Welvidor.Utils.ApplicationException(mCallTrackerStr);
            }
        }

        public string GetLastCallString()
        {
            return mCallTrackerStr;
        }

        public string GetLastError()
        {
            string magicom_last_error;

            // Monitor locks are re-entrant, so CheckCOMResult can call this method while the
            // caller already holds mLockObject.
            lock (mLockObject)
            {
                CheckLoaded();
                magicom_last_error = mMc.getLastError();
            }

            return magicom_last_error;
        }

        public int GetVersion()
        {
            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.getVersion();

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int getVersion()");
                }

                // Called inside the lock so that the trace string and the last error read back
                // from MagiCAD both belong to this call and not to one from another thread.
                CheckCOMResult(api_return);
            }
            return api_return;
        }

        /// <summary>
        /// Returns 0 on success and the negative MagiCAD code on failure. AttrValue is whatever the
        /// COM call wrote.
        /// </summary>
        public int GetPartAtt(string PartHandle,
                                string AttName,
                                out string AttrValue)
        {
            //init out parameter
            AttrValue = "";

            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.getPartAtt(PartHandle, AttName, out AttrValue);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int getPartAtt ( '{0}', '{1}', out '{2}' )",
                                                        PartHandle, AttName, AttrValue);
                }

                CheckCOMResult(api_return);
            }
            // Only negative codes are passed through; any non-negative result is reported as 0.
            // For example, 5 becomes 0 and -3 stays -3.
            return api_return < 0 ? api_return : 0;
        }

        public int SetPartAtt(string PartHandle,
                                string AttName,
                                string AttrValue)
        {
            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.setPartAtt(PartHandle, AttName, AttrValue);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int setPartAtt ( '{0}', '{1}', '{2}' )",
                                                        PartHandle, AttName, AttrValue);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        /// <summary>
        /// The point is returned as three separate coordinates. They stay 0 only if the COM call
        /// does not assign them.
        /// </summary>
        public int GetPartAttPoint(string PartHandle,
                                    string AttName,
                                    out double x,
                                    out double y,
                                    out double z)
        {
            //init out parameters
            x = 0;
            y = 0;
            z = 0;

            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.getPartAttPoint(PartHandle, AttName, out x, out y, out z);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int getPartAttPoint ( '{0}', '{1}', out {2}, out {3}, out {4} )",
                                                        PartHandle, AttName, x, y, z);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        public int SetPartAttPoint(string PartHandle,
                                    string AttName,
                                    double x,
                                    double y,
                                    double z)
        {
            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.setPartAttPoint(PartHandle, AttName, x, y, z);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    // The text says "out" for the coordinates, but they are inputs to this call.
                    // The trace string only records the values that were sent.
                    mCallTrackerStr = string.Format("int setPartAttPoint ( '{0}', '{1}', out {2}, out {3}, out {4} )",
                                                        PartHandle, AttName, x, y, z);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }
        public int GetPartAttDouble(string PartHandle, string AttName, out double AttrValue)
        {
            //init out parameters
            AttrValue = 0.0;

            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.getPartAttDouble(PartHandle, AttName, out AttrValue);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int getPartAttDouble ( '{0}', '{1}', out '{2}' )",
                                                        PartHandle, AttName, AttrValue);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        public int SetPartAttDouble(string PartHandle, string AttName, double AttrValue)
        {
            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.setPartAttDouble(PartHandle, AttName, AttrValue);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int setPartAttDouble ( '{0}', '{1}', out '{2}' )",
                                                        PartHandle, AttName, AttrValue);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        /// <summary>
        /// XmlParams is passed to MagiCAD unchanged. On success PartHandle holds the handle of the
        /// new part, which later handle-based calls take.
        /// </summary>
        public int CreatePart(string XmlParams, out string PartHandle)
        {
            //init out parameter
            PartHandle = "";

            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.createPart(XmlParams, out PartHandle);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int createPart ( '{0}', out '{1}' )",
                                                        XmlParams, PartHandle);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        /// <summary>
        /// HandleList is the single string MagiCAD returns for the selection. It is passed back
        /// unchanged and is not split here.
        /// </summary>
        public int SelectPart(string XmlParams, out string HandleList)
        {
            //init out parameter
            HandleList = "";

            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.selectPart(XmlParams, out HandleList);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int selectPart ( '{0}', out '{1}' )",
                                                        XmlParams, HandleList);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        public int CreateConnectionStub(string XmlParams, out string PartHandle)
        {
            //init out parameter
            PartHandle = "";

            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.createConnectionStub(XmlParams, out PartHandle);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int createConnectionStub ( '{0}', out '{1}' )",
                                                        XmlParams, PartHandle);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        /// <summary>
        /// IVar identifies a binary variable on the MagiCAD side. Its size is set here,
        /// SetBinVariableData fills it at byte offsets, and FreeBinVariable releases it.
        /// </summary>
        public int SetBinVariableSize(int IVar, int SizeInBytes)
        {
            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.setBinVariableSize(IVar, SizeInBytes);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int setBinVariableSize ( {0}, {1} )",
                                                        IVar, SizeInBytes);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        public int SetBinVariableData(int IVar, int OffsetInBytes, string HexData)
        {
            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.setBinVariableData(IVar, OffsetInBytes, HexData);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    // Only the first 32 characters of the hex data are kept in the trace to limit
                    // memory use. A 100-character payload is logged as 32 characters followed by
                    // "...". Shorter data is logged whole.
                    mCallTrackerStr = string.Format("int setBinVariableData ( {0}, {1}, '{2}...' )",
                                                        IVar, OffsetInBytes, HexData.Substring(0, Math.Min(32, HexData.Length)));
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        public int FreeBinVariable(int IVar)
        {
            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.freeBinVariable(IVar);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int freeBinVariable ( {0} )", IVar);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        public int ManageProductData(string XmlParams)
        {
            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.manageProductData(XmlParams);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int manageProductData ( '{0}' )",
                                                        XmlParams);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        public int ErasePart(string XmlParams)

        {
            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.erasePart(XmlParams);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int erasePart ( '{0}' )", XmlParams);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        public int MovePart(string XmlParams)
        {
            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.movePart(XmlParams);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int movePart ( '{0}' )",
                                                        XmlParams);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        /// <summary>
        /// XMLResults carries MagiCAD's reply document. It is traced in full, so large results make
        /// the call string large while tracking is on.
        /// </summary>
        public int ManageCalculationDatabase(string XmlParams, out string XMLResults)
        {
            //preset out parameter
            XMLResults = "";

            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.manageCalculationDatabase(XmlParams, out XMLResults);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int manageCalculationDatabase ( '{0}', out '{1}' )",
                                                        XmlParams, XMLResults);
                }

                CheckCOMResult(api_return);
            }

            return api_return < 0 ? api_return : 0;
        }

        public int SelectProduct(string XmlParams)
        {
            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.selectProduct(XmlParams);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int SelectProduct ( '{0}' )",
                                                        XmlParams);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        public int Calculate(string XmlParams)
        {
            int api_return;
            lock (mLockObject)
            {
                CheckLoaded();
                api_return = mMc.calculate(XmlParams);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int calculate ( '{0}' )",
                                                        XmlParams);
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        /// <summary>
        /// Always fetches MagiCAD's last error text, even when err is not negative. Only when err is
        /// negative and LogErrors is on is the message parsed and thrown as a MagiCOMException.
        /// </summary>
        private void CheckCOMResult(int err)
        {
            // GetLastError takes the same lock again. This works only because the caller's thread
            // already owns it.
            string magicom_last_error = GetLastError();
            // The fallback text combines three parts: the call trace, the return code and
            // MagiCAD's raw error. For example: "int erasePart ( '...' ) return -2. <raw text>".
            string magicom_full_error = mCallTrackerStr + " return " + err + ". " + magicom_last_error;
            if (err < 0 && mLogErrors)
            {
                //Log the errors only if enabled to optimise memory use
                //parse out xml elements ErrorMsg and create a managed exception
                string exceptionMsg = String.Empty;
                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(magicom_last_error);
                    // Every ErrorMsg element is collected in document order and joined with
                    // newlines. Two messages "A" and "B" give "A\nB".
                    XmlNodeList xErrorMsgs = xDoc.GetElementsByTagName("ErrorMsg");
                    foreach (XmlNode xError in xErrorMsgs)
                    {
                        if (exceptionMsg.Length > 0)
                        {
                            exceptionMsg += "\n";
                        }
                        exceptionMsg += xError.InnerText;
                    }
                }
                catch (Exception)
                {
                    //any parse errors looking for xml elements and fall back to raw code below
                }

                // The combined trace text is used when the error text was not XML or held no
                // non-empty ErrorMsg element.
                if (exceptionMsg == String.Empty)
                {
                    exceptionMsg = magicom_full_error;
                }

                throw new MagiCOMException(exceptionMsg, err, magicom_last_error, mCallTrackerStr);
            }
        }

        /// <summary>
        /// Needs the newer interface, so the check is made against 202107 rather than the default
        /// version.
        /// </summary>
        public int GetDatasetStreamAsBase64(out string datasetQpdStreamBase64)
        {
            int api_return;
            lock (mLockObject)
            {
                CheckLoaded(202107);
                api_return = mMc202107.getProductQpdStreamAsBase64(out datasetQpdStreamBase64);

                //do the debug track only if enabled to optimise memory use
                if (mTrackCalls || mLogErrors || mLogEverything)
                {
                    mCallTrackerStr = string.Format("int getProductQpdStreamAsBase64()");
                }

                CheckCOMResult(api_return);
            }
            return api_return < 0 ? api_return : 0;
        }

        /// <summary>
        /// Static: one lock shared by all MagiCOM instances, so COM calls from any instance never
        /// overlap.
        /// </summary>
        private static readonly object mLockObject = new object();
        private IMagiCAD201104 mMc;
        private IMagiCAD202107 mMc202107;
        private bool mTrackCalls;
        private bool mLogEverything;
        /// <summary>
        /// Error logging is the only trace mode on by default. That is why the call string is
        /// normally filled before each result check.
        /// </summary>
        private bool mLogErrors = true;
        private string mCallTrackerStr = string.Empty;
    }
}
