using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace QualeTor
{
    /// <summary>
    /// Tìm IP máy chủ game bằng phiên ETW thời gian thực trên Kernel-Network,
    /// chỉ đếm gói UDP của đúng các tiến trình game, rồi chọn địa chỉ công
    /// cộng có nhiều gói nhất.
    /// </summary>
    static class ServerFinder
    {
        // Microsoft-Windows-Kernel-Network
        static readonly Guid KernelNetwork =
            new Guid("7dd42a49-5329-4832-8dfd-43d979153a88");

        [DllImport("advapi32.dll", EntryPoint = "StartTraceW", CharSet = CharSet.Unicode)]
        static extern uint StartTraceW(out ulong handle, string name, IntPtr props);

        [DllImport("advapi32.dll", EntryPoint = "ControlTraceW", CharSet = CharSet.Unicode)]
        static extern uint ControlTraceW(ulong handle, string name, IntPtr props, uint code);

        [DllImport("advapi32.dll", EntryPoint = "EnableTraceEx2")]
        static extern uint EnableTraceEx2(
            ulong handle, ref Guid provider, uint control, byte level,
            ulong any, ulong all, uint timeout, IntPtr param);

        [DllImport("advapi32.dll", EntryPoint = "OpenTraceW", CharSet = CharSet.Unicode)]
        static extern ulong OpenTraceW(IntPtr logfile);

        [DllImport("advapi32.dll", EntryPoint = "ProcessTrace")]
        static extern uint ProcessTrace(ulong[] handles, uint count, IntPtr start, IntPtr end);

        [DllImport("advapi32.dll", EntryPoint = "CloseTrace")]
        static extern uint CloseTrace(ulong handle);

        /// <summary>
        /// Serializes Capture. Every call uses the same SessionName and replaces the static pids,
        /// locals and counts, so two overlapping captures would clash.
        /// </summary>
        static readonly object gate = new object();      // 1 phiên mỗi lúc
        /// <summary>
        /// Guards counts between the ProcessTrace thread (OnRecord) and Capture, which replaces and
        /// copies it.
        /// </summary>
        static readonly object countLock = new object(); // dict giữa 2 luồng
        static HashSet<int> pids = new HashSet<int>();
        static HashSet<uint> locals = new HashSet<uint>();
        // pid<<32|ip -> số gói
        static Dictionary<ulong, int> counts = new Dictionary<ulong, int>();
        /// <summary>
        /// Kept in a static field so the GC cannot collect the delegate while native code holds its
        /// function pointer.
        /// </summary>
        static readonly RecordCallback callback = OnRecord;

        const string SessionName = "QualeTor-ServerFinder";
        const int PropsSize = 120;   // EVENT_TRACE_PROPERTIES
        const int LogfileSize = 448; // EVENT_TRACE_LOGFILEW
        /// <summary>
        /// OpenTraceW returns this on failure. Capture also uses it to mean "no consumer handle
        /// open" in finally.
        /// </summary>
        const ulong InvalidHandle = 0xFFFFFFFFFFFFFFFFUL;

        /// <summary>Chỉ chạy trong tiến trình 64-bit: các offset cấu trúc
        /// tính theo x64.</summary>
        public static bool Supported { get { return IntPtr.Size == 8; } }

        /// <summary>Dọn phiên còn sót lại từ lần chạy trước.</summary>
        public static void Cleanup()
        {
            // Control code 1 stops the session by name, so handle 0 is enough. The result is
            // ignored because the call simply fails when no session is left over.
            if (!Supported) return;
            IntPtr p = MakeProps();
            try { ControlTraceW(0, SessionName, p, 1); } catch { }
            Marshal.FreeHGlobal(p);
        }

        // ---- lọc + đếm từng record ----

        public static bool IsPrivate(uint a)
        {
            uint o0 = a & 0xFF, o1 = (a >> 8) & 0xFF;
            return o0 == 0 || o0 == 10 || o0 == 127 || o0 >= 224
                || (o0 == 172 && o1 >= 16 && o1 <= 31)
                || (o0 == 192 && o1 == 168)
                || (o0 == 169 && o1 == 254)
                || (o0 == 100 && o1 >= 64 && o1 <= 127);   // CGNAT
        }

        /// <summary>
        /// Builds addresses in the same byte layout OnRecord reads, so Contains compares like with
        /// like. On failure the set is empty and OnRecord falls back to IsPrivate.
        /// </summary>
        static HashSet<uint> LocalAddresses()
        {
            var set = new HashSet<uint>();
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                            set.Add(BitConverter.ToUInt32(ua.Address.GetAddressBytes(), 0));
            }
            catch { }
            return set;
        }

        /// <summary>EVENT_TRACE_PROPERTIES cho phiên thời gian thực, tên phiên
        /// nằm ngay sau cấu trúc.</summary>
        static IntPtr MakeProps()
        {
            // This is the structure plus the UTF-16 name with its terminator: 120 + (21 + 1) * 2 =
            // 164 bytes.
            int size = PropsSize + (SessionName.Length + 1) * 2;
            IntPtr p = Marshal.AllocHGlobal(size);
            // AllocHGlobal does not zero memory, and every field not written below must be zero.
            for (int i = 0; i < size; i++) Marshal.WriteByte(p, i, 0);
            Marshal.WriteInt32(p, 0, size);                        // Wnode.BufferSize
            Marshal.Copy(Guid.NewGuid().ToByteArray(), 0, p + 24, 16);
            Marshal.WriteInt32(p, 40, 1);                          // Wnode.ClientContext = QPC
            Marshal.WriteInt32(p, 44, 0x00020000);                 // Wnode.Flags = TRACED_GUID
            Marshal.WriteInt32(p, 48, 64);                         // BufferSize (KB)
            Marshal.WriteInt32(p, 52, 2);                          // MinimumBuffers
            Marshal.WriteInt32(p, 56, 16);                         // MaximumBuffers
            Marshal.WriteInt32(p, 64, 0x0100);                     // LogFileMode = REAL_TIME
            Marshal.WriteInt32(p, 68, 1);                          // FlushTimer
            // Comes to 116 on x64. The name area starts at PropsSize, right after the structure.
            Marshal.WriteInt32(p, 104 + IntPtr.Size + 4, PropsSize); // LoggerNameOffset
            return p;
        }

        /// <summary>Đọc từng EVENT_RECORD theo offset tuyệt đối, đếm gói UDP
        /// IPv4 của các tiến trình game theo địa chỉ đầu xa.</summary>
        static void OnRecord(IntPtr rec)
        {
            try
            {
                // Offsets follow the x64 EVENT_RECORD layout. Supported guarantees a 64-bit
                // process.
                int eventId = (ushort)Marshal.ReadInt16(rec, 40);     // EventDescriptor.Id
                if (eventId != 42 && eventId != 43) return;           // UDP IPv4 gửi / nhận
                if ((ushort)Marshal.ReadInt16(rec, 86) < 20) return;  // UserDataLength quá ngắn

                IntPtr data = Marshal.ReadIntPtr(rec, 96);            // UserData
                int pid = Marshal.ReadInt32(data, 0);
                // pids is replaced only before the session starts, so this thread reads it without
                // a lock.
                if (!pids.Contains(pid)) return;  // chỉ nhận gói của tiến trình game

                uint src = (uint)Marshal.ReadInt32(data, 8);
                uint dst = (uint)Marshal.ReadInt32(data, 12);

                // địa chỉ không thuộc máy này là đầu xa
                uint remote = locals.Contains(src) ? dst : (locals.Contains(dst) ? src : (IsPrivate(src) ? dst : src));
                if (IsPrivate(remote)) return;                        // modem, multicast, broadcast...

                // pid goes in the high 32 bits and the IP in the low 32. Casting through uint
                // keeps pid from sign-extending. FindServer unpacks the same layout.
                ulong key = ((ulong)(uint)pid << 32) | remote;
                lock (countLock)
                {
                    int n;
                    counts.TryGetValue(key, out n);
                    counts[key] = n + 1;
                }
            }
            catch { }  // record lạ không được quật cả callback
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate void RecordCallback(IntPtr record);

        /// <summary>
        /// Gom gói UDP của các PID cho trước trong ms mili giây.
        /// Null = không dò được; rỗng = không có gói nào.
        /// Khóa = pid&lt;&lt;32 | ip, giá trị = số gói.
        /// </summary>
        public static Dictionary<ulong, int> Capture(int[] targetPids, int ms)
        {
            // null means "could not capture". An empty dictionary means the capture ran but
            // counted nothing.
            if (!Supported || targetPids == null || targetPids.Length == 0) return null;
            lock (gate)
            {
                pids = new HashSet<int>(targetPids);
                locals = LocalAddresses();
                lock (countLock) counts = new Dictionary<ulong, int>();

                IntPtr props = MakeProps();
                IntPtr logfile = IntPtr.Zero, namePtr = IntPtr.Zero;
                ulong handle = 0, th = InvalidHandle;
                try
                {
                    uint rc = StartTraceW(out handle, SessionName, props);
                    // 183 is ERROR_ALREADY_EXISTS, meaning a session with this name survived an
                    // earlier run. Props is rebuilt because the first StartTraceW and
                    // ControlTraceW calls write into it.
                    if (rc == 183) // phiên cũ còn nằm -> dọn rồi thử lại
                    {
                        ControlTraceW(0, SessionName, props, 1);
                        Marshal.FreeHGlobal(props);
                        props = MakeProps();
                        rc = StartTraceW(out handle, SessionName, props);
                    }
                    // Zeroed so finally does not stop a session that never started.
                    if (rc != 0) { handle = 0; return null; }  // không mở được phiên

                    Guid kern = KernelNetwork;
                    // If enabling the provider fails, returning null still lets finally stop the
                    // session.
                    if (EnableTraceEx2(handle, ref kern, 1, 4, 0x10, 0, 0, IntPtr.Zero) != 0)
                        return null;

                    logfile = Marshal.AllocHGlobal(LogfileSize);
                    for (int i = 0; i < LogfileSize; i++) Marshal.WriteByte(logfile, i, 0);
                    namePtr = Marshal.StringToHGlobalUni(SessionName);
                    Marshal.WriteIntPtr(logfile, 8, namePtr);                       // LoggerName
                    // EVENT_RECORD | REAL_TIME mode. The event-record flag makes the callback
                    // receive the EVENT_RECORD that OnRecord parses.
                    Marshal.WriteInt32(logfile, 28, 0x10000100);                    // ProcessTraceMode realtime
                    Marshal.WriteIntPtr(logfile, 416 + 8, Marshal.GetFunctionPointerForDelegate(callback));

                    th = OpenTraceW(logfile);
                    if (th == InvalidHandle) return null;

                    // ProcessTrace blocks until the session stops, so it gets its own background
                    // thread that cannot keep the process alive.
                    var reader = new System.Threading.Thread(() =>
                        ProcessTrace(new[] { th }, 1, IntPtr.Zero, IntPtr.Zero))
                        { IsBackground = true, Name = "ServerFinder" };
                    reader.Start();

                    System.Threading.Thread.Sleep(ms);
                    // Stopping the session makes ProcessTrace return. handle is zeroed so finally
                    // does not stop it twice.
                    ControlTraceW(handle, null, props, 1);   // EVENT_TRACE_CONTROL_STOP
                    handle = 0;
                    // The wait is capped at 3 s. counts is copied afterwards whether or not the
                    // thread has ended.
                    reader.Join(3000);

                    lock (countLock)
                    {
                        return new Dictionary<ulong, int>(counts);  // bản sạch
                    }
                }
                catch { return null; }
                finally
                {
                    // The session is stopped and the consumer closed before the buffers ETW may
                    // still reference are freed.
                    if (handle != 0) ControlTraceW(handle, null, props, 1);
                    if (th != InvalidHandle) CloseTrace(th);
                    if (logfile != IntPtr.Zero) Marshal.FreeHGlobal(logfile);
                    if (namePtr != IntPtr.Zero) Marshal.FreeHGlobal(namePtr);
                    Marshal.FreeHGlobal(props);
                }
            }
        }

        /// <summary>
        /// Máy chủ = IP công cộng có tổng số gói lớn nhất; quá ít gói thì
        /// không kết luận. ownerPid = tiến trình gửi/nhận nhiều gói nhất với
        /// IP đó. ok = false khi không dò được.
        /// </summary>
        public static IPAddress FindServer(int[] targetPids, int ms, out bool ok, out int ownerPid)
        {
            ownerPid = 0;
            var counts = Capture(targetPids, ms);
            ok = counts != null;
            // ok stays true for an empty result: the capture worked but saw no public traffic.
            if (counts == null || counts.Count == 0) return null;

            // Totals are per IP across all pids. Example: {pid 100 → A: 30, pid 200 → A: 20, pid
            // 100 → B: 40} picks A (50 beats 40) with owner pid 100.
            var best = counts.GroupBy(kv => (uint)kv.Key).Select(g => new
                {
                    Remote = g.Key,                  // ip nằm ở 32 bit thấp
                    Total = g.Sum(x => x.Value),
                    Pid = (int)(g.OrderByDescending(x => x.Value).First().Key >> 32),
                }).OrderByDescending(x => x.Total).First();

            // A 10000 ms capture needs at least 50 packets.
            if (best.Total < ms / 200) return null;  // dưới 5 gói mỗi giây: không đủ chứng cứ
            ownerPid = best.Pid;
            return new IPAddress(best.Remote);  // đã là network order
        }
    }
}
