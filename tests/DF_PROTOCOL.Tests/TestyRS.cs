/*
 * Exercises the serial transport over a socat pty whose other end is read by the Drukarka program
 * in RS mode, covering configuration loading, confirmed commands, the last-error query and raw
 * byte reads and writes.
 */
using Xunit;

namespace DF_PROTOCOL.Tests
{
    // Interfejs RS: pty pary socat z zaślepką drukarki na drugim końcu (stubs/start.sh),
    // testy uruchamiane z nakładką linii modemowych (LD_PRELOAD, README)
    public class TestyRS
    {
        const string PTY = "/tmp/ndf_rs_biblioteka";

        static DF_PROTOCOL Polacz()
        {
            DF_PROTOCOL df = new DF_PROTOCOL();
            df.LoadFromConfigFile();
            Assert.True(df.DF_Connect("RS", PTY));
            Assert.True(df.IsOpen);
            return df;
        }

        [Fact]
        public void Plik_konfiguracji_polaczenie_i_rozlaczenie()
        {
            DF_PROTOCOL df = Polacz();
            // These settings come from the configuration file loaded in Polacz, while the device
            // actually opened is the PTY path passed to DF_Connect.
            Assert.Equal(new[] { "COM1", "9600", "8", "One", "None" }, new[] { df.port, df.speed, df.data_bits, df.stop_bits, df.parity });
            Assert.True(df.DF_Connection_Status());
            Assert.True(df.DF_Disconnect("RS"));
            Assert.False(df.IsOpen);
        }

        [Fact]
        public void Status_rozkazy_i_ostatni_blad()
        {
            DF_PROTOCOL df = Polacz();
            try
            {
                Assert.Equal("ON-LINE", df.Status_Drukarki("RS", PTY));
                Assert.Equal("ACK", df.DF_Wyslij_Rozkaz_Z_Potwierdzeniem("ESC MFB p"));
                Assert.Equal("NAK", df.DF_Wyslij_Rozkaz_Z_Potwierdzeniem("p"));
                // The NAK for "p" made the printer record its syntax error, so the last-error
                // query returns that text; the constant is shared with the TCP tests.
                Assert.Equal(TestyTCP.BLAD_DRUKARKI, df.DF_Zapytaj_o_blad(PTY));
            }
            finally
            {
                df.DF_Disconnect("RS");
            }
        }

        [Fact]
        public void Surowy_zapis_i_odczyt()
        {
            DF_PROTOCOL df = Polacz();
            try
            {
                byte[] odpowiedz = new byte[1];
                // "p" lacks the leading ESC, so the printer answers with the single NAK byte 0x15.
                Assert.Equal(1, df.RS_Write("p"));
                Assert.Equal("OK", df.RS_Read(odpowiedz, 0, 1));
                Assert.Equal(0x15, odpowiedz[0]);

                df.RAW_Wyslij("ESC MFB p");
                // The reply to RAW_Wyslij stays in the port for RS_Read; this waits up to 50 polls
                // of 100 ms, about 5 s, for it to arrive.
                for (int i = 0; i < 50 && df.BytesToRead == 0; i++)
                    System.Threading.Thread.Sleep(100);
                Assert.Equal(1, df.BytesToRead);
                Assert.Equal("OK", df.RS_Read(odpowiedz, 0, 1));
                Assert.Equal(0x06, odpowiedz[0]);
            }
            finally
            {
                df.DF_Disconnect("RS");
            }
        }
    }
}
