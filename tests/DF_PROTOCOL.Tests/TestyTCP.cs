/*
 * Tests the TCP transport against Drukarka printer processes on fixed loopback ports, and against
 * in-test listeners that either play a printer briefly or just capture the bytes the library
 * writes. Polacz sets TCP_port before DF_Connect, since host and port reach the library
 * separately. Parallel runs are switched off for the whole assembly; the Drukarka program keeps
 * its last error in one static field shared by every connection, so concurrent tests could
 * overwrite each other's error text. The checks cover connect and reconnect, status decoding,
 * confirmed commands, a connection dropped mid-exchange and how RAW_Wyslij turns mnemonic text
 * into bytes.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DF_PROTOCOL.Tests
{
    // Interfejs TCP przeciw zaślepkom drukarki uruchomionym przez stubs/start.sh
    public class TestyTCP
    {
        /// <summary>
        /// The tests expect 16001 to report the service jumper set, 16002 unset and 16003 off-line.
        /// </summary>
        public const string DRUKARKA_ZWORA = "16001";
        public const string DRUKARKA_BEZ_ZWORY = "16002";
        public const string DRUKARKA_OFF_LINE = "16003";
        /// <summary>
        /// Text the Drukarka program stores as its last error whenever a command does not begin
        /// with ESC.
        /// </summary>
        public const string BLAD_DRUKARKI = "Błąd składni: rozkaz nie zaczyna się od ESC";

        static DF_PROTOCOL Polacz(string port)
        {
            DF_PROTOCOL df = new DF_PROTOCOL();
            df.TCP_port = port;
            Assert.True(df.DF_Connect("TCP", "127.0.0.1"));
            return df;
        }

        [Fact]
        public void Polaczenie_ponowne_i_rozlaczenie()
        {
            DF_PROTOCOL df = Polacz(DRUKARKA_ZWORA);
            Assert.True(df.DF_Connection_Status());
            // Connecting again on an already connected object must still report success.
            Assert.True(df.DF_Connect("TCP", "127.0.0.1"));
            Assert.True(df.DF_Connection_Status());
            Assert.Equal("ON-LINE", df.Status_Drukarki("TCP", "127.0.0.1"));
            Assert.True(df.DF_Disconnect("TCP"));
            Assert.False(df.DF_Connection_Status());
        }

        [Fact]
        public void Port_na_ktorym_nic_nie_slucha()
        {
            DF_PROTOCOL df = new DF_PROTOCOL();
            df.TCP_port = "16999";
            // Expects nothing to listen on 16999, so the connect attempt has to fail.
            Assert.False(df.DF_Connect("TCP", "127.0.0.1"));
        }

        [Fact]
        public void Port_powyzej_32767()
        {
            // 40001 is above 32767, the largest signed 16-bit value, so this checks that such a
            // TCP_port still connects.
            TcpListener odbiorca = new TcpListener(IPAddress.Loopback, 40001);
            odbiorca.Start();
            try
            {
                DF_PROTOCOL df = new DF_PROTOCOL();
                df.TCP_port = "40001";
                Assert.True(df.DF_Connect("TCP", "127.0.0.1"));
                df.DF_Disconnect("TCP");
            }
            finally
            {
                odbiorca.Stop();
            }
        }

        [Fact]
        public void Rozkazy_po_zerwaniu_polaczenia_przez_drukarke()
        {
            TcpListener odbiorca = new TcpListener(IPAddress.Loopback, 16008);
            odbiorca.Start();
            try
            {
                // Drukarka odpowiada na status długi (on-line, sieć zasilająca) i zrywa połączenie
                Task.Run(() =>
                {
                    TcpClient klient = odbiorca.AcceptTcpClient();
                    // The 3 bytes read are the long-status request the library sends ahead of a
                    // command; the command itself then meets a closed socket.
                    klient.GetStream().Read(new byte[3], 0, 3);
                    klient.GetStream().Write(new byte[] { 0x1B, 0x72, 0x00, 0x08, 0x00, 0x00, 0x00, 0x40, 0x08, 0x00, 0x00, 0x00 }, 0, 12);
                    klient.Close();
                });
                DF_PROTOCOL df = new DF_PROTOCOL();
                df.TCP_port = "16008";
                Assert.True(df.DF_Connect("TCP", "127.0.0.1"));
                Assert.NotEqual("ACK", df.DF_Wyslij_Rozkaz_Z_Potwierdzeniem("ESC MFB p"));

                // Once the break has been seen, further confirmed commands return this fixed text.
                Assert.Equal("BRAK KOMUNIKACJU Z DF !!", df.DF_Wyslij_Rozkaz_Z_Potwierdzeniem("ESC MFB p"));
                // Passes only if RAW_Wyslij returns without throwing on the broken connection.
                df.RAW_Wyslij("ESC MFB p");
            }
            finally
            {
                odbiorca.Stop();
            }
        }

        [Fact]
        public void Status_drukarki_z_bajtow_statusu()
        {
            DF_PROTOCOL df = Polacz(DRUKARKA_ZWORA);
            Assert.Equal("ON-LINE", df.Status_Drukarki("TCP", "127.0.0.1"));
            // Frame is ESC 'r', length 0x0008, then 8 status bytes; the jumper ORs 0x04 into
            // status byte 3's 0x40, giving 0x44 at index 7, and status byte 4 is 0x08 at index 8.
            Assert.Equal(new byte[] { 0x1B, 0x72, 0x00, 0x08, 0x00, 0x00, 0x00, 0x44, 0x08, 0x00, 0x00, 0x00 }, df.DF_Status);
            Assert.True(df.DF_STATUS_siec_zasilajaca_obecna);
            Assert.True(df.DF_STATUS_zwora_serwisanta_w_pozycji_aktywnej);
            Assert.True(df.DF_STATUS_drukarka_pracuje_on_line);

            df = Polacz(DRUKARKA_OFF_LINE);
            // The off-line printer leaves status bytes 3 and 4 at zero, so the mains and on-line
            // flags read false.
            Assert.Equal("OFF-LINE", df.Status_Drukarki("TCP", "127.0.0.1"));
            Assert.False(df.DF_STATUS_siec_zasilajaca_obecna);
            Assert.False(df.DF_STATUS_drukarka_pracuje_on_line);
        }

        [Fact]
        public void Rozkaz_z_potwierdzeniem()
        {
            DF_PROTOCOL df = Polacz(DRUKARKA_ZWORA);
            Assert.Equal("ACK", df.DF_Wyslij_Rozkaz_Z_Potwierdzeniem("ESC MFB p SEP LF"));
            // "=0x41" becomes the byte 0x41, not ESC, so the printer answers NAK and records the
            // syntax error read back on the next line.
            Assert.Equal("NAK", df.DF_Wyslij_Rozkaz_Z_Potwierdzeniem("=0x41 ESC"));
            Assert.Equal(BLAD_DRUKARKI, df.DF_Zapytaj_o_blad("127.0.0.1"));
            // "ESC +f" gets a frame rather than a bare ACK, reported as ODCZYT; Buffor keeps the
            // raw frame: length 2, PF status 0x0008 because of the jumper.
            Assert.Equal("ODCZYT", df.DF_Wyslij_Rozkaz_Z_Potwierdzeniem("ESC +f"));
            Assert.Equal(new byte[] { 0x1B, 0x72, 0x00, 0x02, 0x00, 0x08 }, df.Buffor);

            // The off-line printer would ACK any ESC command, so OFF-LINE here comes from the
            // status the library reads before sending.
            Assert.Equal("OFF-LINE", Polacz(DRUKARKA_OFF_LINE).DF_Wyslij_Rozkaz_Z_Potwierdzeniem("ESC MFB p"));
        }

        [Theory]
        [InlineData(DRUKARKA_ZWORA, "SET")]
        [InlineData(DRUKARKA_BEZ_ZWORY, "UNSET")]
        [InlineData(DRUKARKA_OFF_LINE, "OFF-LINE")]
        public void Status_zworki(string port, string oczekiwany)
        {
            Assert.Equal(oczekiwany, Polacz(port).Status_Zworki("TCP", "127.0.0.1"));
        }

        [Theory]
        [InlineData("CP852", new byte[] { 0xA5, 0x86, 0xA9, 0x88, 0xE4, 0xA2, 0x98, 0xAB, 0xBE, 0xA4, 0x8F, 0xA8, 0x9D, 0xE3, 0xE0, 0x97, 0x8D, 0xBD })]
        [InlineData("MAZOVIA", new byte[] { 0x86, 0x8D, 0x91, 0x92, 0xA4, 0xA2, 0x9E, 0xA6, 0xA7, 0x8F, 0x95, 0x90, 0x9C, 0xA5, 0xA3, 0x98, 0xA0, 0xA1 })]
        [InlineData("8859-2", new byte[] { 0xB1, 0xE6, 0xEA, 0xB3, 0xF1, 0xF3, 0xB6, 0xBC, 0xBF, 0xA1, 0xC6, 0xCA, 0xA3, 0xD1, 0xD3, 0xA6, 0xAC, 0xAF })]
        public void Strona_kodowa_i_mnemoniki_w_RAW_Wyslij(string strona_kodowa, byte[] litery)
        {
            TcpListener odbiorca = new TcpListener(IPAddress.Loopback, 16009);
            odbiorca.Start();
            try
            {
                DF_PROTOCOL df = new DF_PROTOCOL();
                df.TCP_port = "16009";
                df.Strona_Kodowa = strona_kodowa;
                Assert.True(df.DF_Connect("TCP", "127.0.0.1"));
                // Accepting the connection here lets the test read exactly the bytes the library
                // writes.
                NetworkStream strumien = odbiorca.AcceptTcpClient().GetStream();

                // Each mnemonic token becomes one byte and the separating spaces are not sent: ESC
                // 0x1B, MFB1 0x81, =0x41 0x41, SEP 0x00, LF 0x0A; the letters are encoded in the
                // page chosen through Strona_Kodowa.
                df.RAW_Wyslij("ESC MFB1 =0x41 SEP ąćęłńóśźżĄĆĘŁŃÓŚŹŻ LF");

                // 4 prefix bytes, 18 letters and the final LF: 23 bytes for each data row.
                byte[] oczekiwane = new byte[litery.Length + 5];
                new byte[] { 0x1B, 0x81, 0x41, 0x00 }.CopyTo(oczekiwane, 0);
                litery.CopyTo(oczekiwane, 4);
                oczekiwane[oczekiwane.Length - 1] = 0x0A;
                byte[] odebrane = new byte[oczekiwane.Length];
                int ilosc = 0;
                // TCP may deliver the bytes in pieces, so the loop reads until all have arrived;
                // the 5 s timeout makes a short send fail with an exception instead of hanging.
                strumien.ReadTimeout = 5000;
                while (ilosc < odebrane.Length)
                    ilosc += strumien.Read(odebrane, ilosc, odebrane.Length - ilosc);
                Assert.Equal(oczekiwane, odebrane);
            }
            finally
            {
                odbiorca.Stop();
            }
        }
    }
}
