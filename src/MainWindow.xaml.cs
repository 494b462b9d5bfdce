/*
 * Reads a contactless card's UID through the first PC/SC reader on a button click, shows it in the
 * text box and copies it to the clipboard. Button_Click opens a user-scope context and a shared
 * connection to the first listed reader, then ReadCard opens its own system-scope context and a
 * second shared connection, sends a GET DATA command and returns either a "UID^…^" token or a
 * multi-line status report. Any failure along the way ends in one generic error dialog.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PCSC;
using PCSC.Iso7816;

namespace NFCUIDReaderWPF {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {

        public MainWindow() {
            InitializeComponent();
        }

        /// <summary>
        /// Every exception from either connection or from ReadCard lands in the catch below; with
        /// no reader listed, the message goes only to the console and the window shows nothing.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e) {
            using (var context = ContextFactory.Instance.Establish(SCardScope.User)) {
                try {
                    var firstReader = context.GetReaders().FirstOrDefault();
                    if (firstReader == null) {
                        Console.WriteLine("No reader connected.");
                        return;
                    }

                    using (var reader = context.ConnectReader(firstReader, SCardShareMode.Shared, SCardProtocol.Any)) {
                        reader.GetStatus();

                        // Passing true selects the UID-only path. Example: data 04-A1-B2-C3 comes
                        // back as "UID^04-A1-B2-C3^", and the three replacements reduce it to
                        // "04A1B2C3"; a card with no data gives "--", which becomes an empty
                        // string.
                        var results = ReadCard(firstReader, true);
                        results = results.Replace("UID^", "");
                        results = results.Replace("^", "");
                        results = results.Replace("-", "");

                        txtValue.Text = results;
                        Clipboard.SetText(results);
                        MessageBox.Show("Ausgelesener Wert wurde erfolgreich in die Zwischenablage kopiert!", "Erfolgreich", MessageBoxButton.OK);
                    }
                } catch {
                    MessageBox.Show("Es ist ein Fehler aufgetreten.\r\nReader angeschlossen und Medium (Tag, Karte) zum Lesen bereit?", "Fehler", MessageBoxButton.OK);
                }
            }
        }

        string ReadCard(string strReaderName, bool uidOnly) {
            var context = new SCardContext();
            context.Establish(SCardScope.System);

            var reader = new SCardReader(context);
            if (reader.Connect(strReaderName, SCardShareMode.Shared, SCardProtocol.Any) != 0) {
                context.Dispose();
                throw new InvalidOperationException("Connect failed.");
            }
            reader.Status(out var readerNames, out var state, out var protocol, out var answer);

            var results = string.Format("Card detected:{1}" + "Protocol: {0}{1}" + "State: {2}{1}" + "ATR: {3}{1}", protocol, Environment.NewLine, state, BitConverter.ToString(answer ?? new byte[] { }));

            // Case 1 means no data is sent; class byte 0xFF with P1 and P2 both zero is the form
            // the reader answers with the card UID.
            var apdu = new CommandApdu(IsoCase.Case1, reader.ActiveProtocol) {
                CLA = 0xFF,
                Instruction = InstructionCode.GetData,
                P1 = 0x00,
                P2 = 0x00,
                Le = 0
            };

            reader.BeginTransaction();
            var receivePci = new SCardPCI();

            // Transmit fills this buffer by reference, and the ResponseApdu below reads the data
            // and status words from it.
            var ioBuffer = new byte[256];

            var sendApdu = apdu.ToArray();
            var sendPci = SCardPCI.GetPci(reader.ActiveProtocol);

            if (reader.Transmit(
                 sendPci,
                 sendApdu,
                 receivePci,
                 ref ioBuffer
                ) != 0) {
                context.Dispose();
                throw new InvalidOperationException("Transmit failed.");
            }

            var response = new ResponseApdu(ioBuffer, IsoCase.Case1, reader.ActiveProtocol);

            results += $"SW1: {response.SW1}{Environment.NewLine}" + $"SW2: {response.SW2}{Environment.NewLine}";
            var responseData = response.HasData ? BitConverter.ToString(response.GetData()) : "--";
            // Context and reader are disposed before the status check, so the throw on a non-0x90
            // SW1 leaves neither open.
            if (uidOnly) {

                context.Dispose();
                reader.Dispose();
                if (response.SW1 != 0x90) {
                    throw new InvalidOperationException("GET DATA failed.");
                }
                return $"UID^{responseData}^";
            }

            // The report path ends the transaction and disconnects with a card reset before
            // releasing the context and reader.
            results += $"UID: {responseData}";
            reader.EndTransaction(SCardReaderDisposition.Leave);
            reader.Disconnect(SCardReaderDisposition.Reset);

            context.Dispose();
            reader.Dispose();

            return results;
        }

    }
}
