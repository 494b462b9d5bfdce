// Replacement for the PCSC and PCSC.Iso7816 packages, which the NuGet registry here does not serve.
// Written from the calls in src/MainWindow.xaml.cs, with only those members; the work is done by
// the Windows smart card API, winscard.dll.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PCSC {
    public enum SCardScope { User = 0, System = 2 }
    public enum SCardShareMode { Shared = 2 }
    public enum SCardProtocol { T0 = 1, T1 = 2, Any = 3, Raw = 0x10000 }
    public enum SCardReaderDisposition { Leave = 0, Reset = 1 }
    public enum SCardState { Unknown, Absent, Present, Swallowed, Powered, Negotiable, Specific }

    public class ContextFactory {
        public static ContextFactory Instance { get; } = new ContextFactory();

        public SCardContext Establish(SCardScope scope) {
            var context = new SCardContext();
            WinSCard.Check(context.Establish(scope));
            return context;
        }
    }

    public class SCardContext : IDisposable {
        internal IntPtr Handle;

        public int Establish(SCardScope scope) => WinSCard.SCardEstablishContext(scope, IntPtr.Zero, IntPtr.Zero, out Handle);

        public string[] GetReaders() {
            var length = 0;
            var result = WinSCard.SCardListReaders(Handle, null, null, ref length);
            if (result == WinSCard.NoReadersAvailable) {
                return new string[0];
            }
            WinSCard.Check(result);
            var names = new char[length];
            WinSCard.Check(WinSCard.SCardListReaders(Handle, null, names, ref length));
            return WinSCard.Split(names, length);
        }

        public SCardReader ConnectReader(string name, SCardShareMode mode, SCardProtocol protocol) {
            var reader = new SCardReader(this);
            WinSCard.Check(reader.Connect(name, mode, protocol));
            return reader;
        }

        public void Dispose() => WinSCard.SCardReleaseContext(Handle);
    }

    public class SCardReader : IDisposable {
        readonly SCardContext context;
        IntPtr card;

        public SCardReader(SCardContext context) {
            this.context = context;
        }

        public SCardProtocol ActiveProtocol { get; private set; }

        public int Connect(string name, SCardShareMode mode, SCardProtocol protocol) {
            var result = WinSCard.SCardConnect(context.Handle, name, mode, protocol, out card, out var active);
            ActiveProtocol = active;
            return result;
        }

        public int Status(out string[] readerNames, out SCardState state, out SCardProtocol protocol, out byte[] atr) {
            int nameLength = 0, atrLength = 36;
            atr = new byte[atrLength];
            WinSCard.SCardStatus(card, null, ref nameLength, out state, out protocol, atr, ref atrLength);
            var names = new char[nameLength];
            atrLength = atr.Length;
            var result = WinSCard.SCardStatus(card, names, ref nameLength, out state, out protocol, atr, ref atrLength);
            readerNames = WinSCard.Split(names, result == 0 ? nameLength : 0);
            Array.Resize(ref atr, result == 0 ? atrLength : 0);
            return result;
        }

        public void GetStatus() => WinSCard.Check(Status(out _, out _, out _, out _));

        public int BeginTransaction() => WinSCard.SCardBeginTransaction(card);

        public int Transmit(IntPtr sendPci, byte[] sendBuffer, SCardPCI receivePci, ref byte[] receiveBuffer) {
            var length = receiveBuffer.Length;
            var result = WinSCard.SCardTransmit(card, sendPci, sendBuffer, sendBuffer.Length, receivePci, receiveBuffer, ref length);
            Array.Resize(ref receiveBuffer, result == 0 ? length : 0);
            return result;
        }

        public int EndTransaction(SCardReaderDisposition disposition) => WinSCard.SCardEndTransaction(card, disposition);

        public int Disconnect(SCardReaderDisposition disposition) {
            var result = WinSCard.SCardDisconnect(card, disposition);
            card = IntPtr.Zero;
            return result;
        }

        public void Dispose() => Disconnect(SCardReaderDisposition.Leave);
    }

    [StructLayout(LayoutKind.Sequential)]
    public class SCardPCI {
        int protocol = 0;
        int length = 8;

        public static IntPtr GetPci(SCardProtocol protocol) =>
            WinSCard.GetProcAddress(WinSCard.LoadLibrary("winscard.dll"), $"g_rgSCard{protocol}Pci");
    }

    static class WinSCard {
        internal const int NoReadersAvailable = unchecked((int)0x8010002E);

        internal static void Check(int result) {
            if (result != 0) {
                throw new Win32Exception(result);
            }
        }

        internal static string[] Split(char[] multiString, int length) =>
            new string(multiString, 0, length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);

        [DllImport("winscard.dll")]
        internal static extern int SCardEstablishContext(SCardScope scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

        [DllImport("winscard.dll")]
        internal static extern int SCardReleaseContext(IntPtr context);

        [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
        internal static extern int SCardListReaders(IntPtr context, string groups, [Out] char[] readers, ref int length);

        [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
        internal static extern int SCardConnect(IntPtr context, string reader, SCardShareMode mode, SCardProtocol preferred, out IntPtr card, out SCardProtocol active);

        [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
        internal static extern int SCardStatus(IntPtr card, [Out] char[] readerNames, ref int nameLength, out SCardState state, out SCardProtocol protocol, [Out] byte[] atr, ref int atrLength);

        [DllImport("winscard.dll")]
        internal static extern int SCardBeginTransaction(IntPtr card);

        [DllImport("winscard.dll")]
        internal static extern int SCardTransmit(IntPtr card, IntPtr sendPci, byte[] sendBuffer, int sendLength, [In, Out] SCardPCI receivePci, [Out] byte[] receiveBuffer, ref int receiveLength);

        [DllImport("winscard.dll")]
        internal static extern int SCardEndTransaction(IntPtr card, SCardReaderDisposition disposition);

        [DllImport("winscard.dll")]
        internal static extern int SCardDisconnect(IntPtr card, SCardReaderDisposition disposition);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr LoadLibrary(string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        internal static extern IntPtr GetProcAddress(IntPtr module, string name);
    }
}

namespace PCSC.Iso7816 {
    public enum IsoCase { Case1 }
    public enum InstructionCode : byte { GetData = 0xCA }

    public class CommandApdu {
        /// <summary>
        /// This stub ignores both constructor arguments, and ToArray always emits five bytes (CLA,
        /// INS, P1, P2, Le) whatever case is chosen. The library instead builds the command from
        /// its ISO case, so a Case1 APDU there has only the four header bytes.
        /// </summary>
        public CommandApdu(IsoCase isoCase, SCardProtocol protocol) { }

        public byte CLA { get; set; }
        public InstructionCode Instruction { get; set; }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        public byte Le { get; set; }

        public byte[] ToArray() => new[] { CLA, (byte)Instruction, P1, P2, Le };
    }

    public class ResponseApdu {
        readonly byte[] response;

        public ResponseApdu(byte[] response, IsoCase isoCase, SCardProtocol protocol) {
            this.response = response;
        }

        public byte SW1 => response[response.Length - 2];
        public byte SW2 => response[response.Length - 1];
        public bool HasData => response.Length > 2;

        public byte[] GetData() {
            var data = new byte[response.Length - 2];
            Array.Copy(response, data, data.Length);
            return data;
        }
    }
}
