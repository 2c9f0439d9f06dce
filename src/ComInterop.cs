using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace EffTest
{
    // Office may refuse a call while it is busy (RPC_E_CALL_REJECTED / SERVERCALL_RETRYLATER).
    // This message filter retries rejected calls for a while instead of failing at once.
    internal class OleMessageFilter : IOleMessageFilterNative
    {
        /// <summary>
        /// current is set only after a successful registration, so a second Register does nothing
        /// and Revoke without Register does nothing; previous holds the filter that Revoke puts
        /// back.
        /// </summary>
        static OleMessageFilter current;
        static IOleMessageFilterNative previous;

        [DllImport("Ole32.dll", EntryPoint = "CoRegisterMessageFilter")]
        static extern int CoRegisterMessageFilter(IOleMessageFilterNative newFilter, out IOleMessageFilterNative oldFilter);

        public static void Register()
        {
            if (current != null) { return; }
            try
            {
                OleMessageFilter f = new OleMessageFilter();
                IOleMessageFilterNative old;
                int hr = CoRegisterMessageFilter(f, out old);
                // State is stored only when the HRESULT is 0 (S_OK); after a failure or exception
                // nothing is kept, so a later Register can try again.
                if (hr == 0) { current = f; previous = old; }
            }
            catch { }
        }

        public static void Revoke()
        {
            if (current == null) { return; }
            try
            {
                IOleMessageFilterNative dummy;
                // Re-registers the earlier filter, which may be null, rather than just removing
                // this one; the fields are cleared even if this call throws.
                CoRegisterMessageFilter(previous, out dummy);
            }
            catch { }
            current = null;
            previous = null;
        }

        public int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            return 0; // SERVERCALL_ISHANDLED
        }

        public int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // The return value is the delay in milliseconds before COM resends the call, and -1
            // cancels it. For example, a retry-later rejection at tick 39,900 is resent after 150
            // ms, while one at 40,000 fails and reaches Get or Set as a COMException.
            if (dwRejectType == 2 && dwTickCount < 40000) { return 150; } // retry later
            if (dwRejectType == 1 && dwTickCount < 20000) { return 150; } // rejected
            return -1; // give up; the caller's own busy retry takes over
        }

        public int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            return 2; // PENDINGMSG_WAITDEFPROCESS: default handling, keep waiting
        }
    }

    // IMessageFilter, the COM interface CoRegisterMessageFilter takes.
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleMessageFilterNative
    {
        [PreserveSig] int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);
        [PreserveSig] int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);
        [PreserveSig] int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
    }

    // An object that answers late-bound calls itself instead of through reflection or COM.
    public interface IDispatchLike
    {
        object Invoke(string name, object[] args);
        void Assign(string name, object value);
    }

    public class OfficeBusyException : Exception
    {
        public OfficeBusyException(string m) : base(m) { }
    }

    // COM helpers. The marking code never names Word or Excel: those assemblies are not
    // referenced, so everything goes through late binding.
    public static class Com
    {
        /// <summary>
        /// InvokeMethod and GetProperty are combined so one InvokeMember call serves both property
        /// reads and method calls, which is why Call simply forwards to Get.
        /// </summary>
        const BindingFlags GetFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod | BindingFlags.GetProperty;

        // True when an error text carries one of Office's "busy" codes.
        public static bool LooksBusy(string note)
        {
            if (string.IsNullOrEmpty(note)) { return false; }
            // Used where only an error message survives rather than the exception, matching the
            // same codes IsBusy checks plus the callee-rejection wording.
            return note.IndexOf("0x80010001", StringComparison.OrdinalIgnoreCase) >= 0
                || note.IndexOf("0x8001010A", StringComparison.OrdinalIgnoreCase) >= 0
                || note.IndexOf("0x800AC472", StringComparison.OrdinalIgnoreCase) >= 0
                || note.IndexOf("rejected by callee", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsBusy(Exception e)
        {
            COMException ce = e as COMException;
            if (ce == null) { return false; }
            // ErrorCode is a signed int; the unchecked cast lets it compare with hex literals
            // above int.MaxValue.
            uint h = unchecked((uint)ce.ErrorCode);
            return h == 0x80010001 || h == 0x8001010A || h == 0x800AC472;
        }

        public static object Get(object o, string name, params object[] args)
        {
            if (o == null) { throw new InvalidOperationException("null object: " + name); }
            // Objects that do their own dispatch are called directly.
            IDispatchLike bridge = o as IDispatchLike;
            if (bridge != null) { return bridge.Invoke(name, args); }
            // Retry whenever Office is busy.
            int tries = 0;
            while (true)
            {
                try
                {
                    // Reflection wraps the COM failure in TargetInvocationException; the inner
                    // exception is rethrown so callers see the real error.
                    return o.GetType().InvokeMember(name, GetFlags, null, o, args);
                }
                catch (TargetInvocationException tie)
                {
                    Exception inner = tie.InnerException ?? tie;
                    // The tries counter is local to each call. With Retries at 40 and 120 ms
                    // sleeps, this adds about 4.8 s on top of the filter's own waiting.
                    if (tries < Retries && IsBusy(inner)) { Thread.Sleep(120); tries++; continue; }
                    throw inner;
                }
            }
        }

        public static void Set(object o, string name, object value)
        {
            IDispatchLike bridge = o as IDispatchLike;
            if (bridge != null) { bridge.Assign(name, value); return; }
            int tries = 0;
            while (true)
            {
                try
                {
                    // Only SetProperty is allowed here, and the value is passed as a
                    // single-element argument array.
                    o.GetType().InvokeMember(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.SetProperty, null, o, new object[] { value });
                    break;
                }
                catch (TargetInvocationException tie)
                {
                    Exception inner = tie.InnerException ?? tie;
                    if (tries < Retries && IsBusy(inner)) { Thread.Sleep(120); tries++; continue; }
                    throw inner;
                }
            }
        }

        public static object Call(object o, string name, params object[] args)
        {
            return Get(o, name, args);
        }

        /// <summary>
        /// A mutable static shared by Get and Set, read on each retry check, so a change affects
        /// loops already running.
        /// </summary>
        public static int Retries = 40;

        // Word constants (WdBorderType, WdParagraphAlignment, WdColorIndex, WdUnderline).
        public const int wdBorderTop = -1, wdBorderLeft = -2, wdBorderBottom = -3, wdBorderRight = -4;
        public const int wdAlignLeft = 0, wdAlignCenter = 1, wdAlignRight = 2, wdAlignJustify = 3;
        public const int wdYellow = 7;
        public const int wdUnderlineSingle = 1, wdUnderlineWords = 2, wdUnderlineDouble = 3, wdUnderlineDotted = 4,
            wdUnderlineThick = 6, wdUnderlineDash = 7, wdUnderlineWavy = 11;

        public static int I(object v)
        {
            // A missing value becomes int.MinValue as a sentinel. true becomes -1, matching COM's
            // VARIANT_TRUE. Convert.ToInt32 rounds half to even, so 2.5 gives 2.
            if (v == null || v is DBNull) { return int.MinValue; }
            if (v is bool) { return (bool)v ? -1 : 0; }
            return Convert.ToInt32(v);
        }

        public static double D(object v)
        {
            // NaN marks a missing value, so callers need double.IsNaN rather than == to detect it.
            if (v == null || v is DBNull) { return double.NaN; }
            return Convert.ToDouble(v);
        }

        public static void Release(object o)
        {
            // FinalReleaseComObject drops every reference the runtime wrapper holds, so any other
            // variable holding the same wrapper becomes unusable. Non-COM objects are ignored and
            // failures are swallowed.
            try { if (o != null && Marshal.IsComObject(o)) { Marshal.FinalReleaseComObject(o); } }
            catch { }
        }
    }
}
