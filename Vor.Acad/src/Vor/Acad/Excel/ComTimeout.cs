using System;
using System.Runtime.InteropServices;

namespace Vor.Acad.Excel
{
    /// <summary>
    /// Фильтр сообщений COM на время работы с Excel из STA-потока: занятому Excel говорим
    /// «подождите 150 мс» и спрашиваем снова, пока с начала вызова не пройдёт 1,5 секунды;
    /// после этого вызов отменяется. Вложенные экземпляры на одном потоке не регистрируют
    /// фильтр повторно; при освобождении внешнего восстанавливается прежний фильтр.
    /// </summary>
    internal sealed class ComTimeout : IDisposable
    {
        /// <summary>
        /// These are per thread because a message filter is registered per STA thread.
        /// </summary>
        [ThreadStatic] private static int _depth;
        [ThreadStatic] private static IMessageFilter _previous;
        private readonly bool _active;

        public ComTimeout()
        {
            // Only the outermost instance registers a filter; inner ones only count depth.
            if (_depth++ > 0) return;
            try
            {
                // Zero is S_OK. On failure _active stays false, and Dispose leaves the current
                // filter in place.
                if (CoRegisterMessageFilter(new Filter(), out var previous) == 0)
                {
                    _previous = previous;
                    _active = true;
                }
            }
            catch (Exception) { /* без фильтра работаем как прежде, по умолчанию */ }
        }

        public void Dispose()
        {
            // Only the outermost instance that registered a filter restores the previous one.
            if (--_depth > 0 || !_active) return;
            try { CoRegisterMessageFilter(_previous, out _); }
            catch (Exception) { }
            _previous = null;
        }

        [ComImport, Guid("00000016-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMessageFilter
        {
            [PreserveSig]
            int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo);
            [PreserveSig]
            int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType);
            [PreserveSig]
            int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType);
        }

        private sealed class Filter : IMessageFilter
        {
            private const int SERVERCALL_ISHANDLED = 0;
            private const int SERVERCALL_RETRYLATER = 2;
            private const int PENDINGMSG_WAITDEFPROCESS = 2;

            /// <summary>
            /// Incoming calls are always accepted.
            /// </summary>
            public int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo) => SERVERCALL_ISHANDLED;

            /// <summary>
            /// Excel отказал с SERVERCALL_RETRYLATER — повторить через 150 мс, пока с начала
            /// вызова не прошло 1500 мс; иначе отменить вызов.
            /// </summary>
            public int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
            {
                // dwTickCount is the time in milliseconds since the call began, so a busy Excel is
                // retried about ten times at 150 ms intervals. -1 cancels the call, and any other
                // kind of rejection is cancelled at once.
                if (dwRejectType != SERVERCALL_RETRYLATER || dwTickCount >= 1500) return -1;
                return 150;
            }
            public int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType) => PENDINGMSG_WAITDEFPROCESS;
        }

        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(IMessageFilter newFilter, out IMessageFilter oldFilter);
    }
}
