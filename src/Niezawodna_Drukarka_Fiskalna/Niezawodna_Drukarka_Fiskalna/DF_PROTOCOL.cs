/*
 * Drives a fiscal printer over one of three links: a TCP socket, a serial port, or a MySQL slot
 * table reached through DF_MySQL. DF_Connect records which link is in use, and the public send
 * methods dispatch on that stored choice. Parsowanie turns a command written in token form (ESC,
 * MFB, SEP, =0xNN and so on) into raw chars. Those chars are encoded one byte each with Latin-1
 * and written, and the printer answers with ACK, NAK or an ESC 'r' frame carrying a two-byte
 * length. Before a command goes out, the long status query refreshes a 12-byte status copy and the
 * flag fields behind the DF_STATUS_ properties. Read timeouts fall back to that same query to
 * decide whether to keep waiting.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Threading;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Xml;

namespace DF_PROTOCOL
{
    /// <summary>
    /// One instance holds one printer link and all of its cached status. The readers and writers
    /// share Buffor, stm, ComPort and the counters, so overlapping calls on one instance would work
    /// on the same buffers.
    /// </summary>
    public class DF_PROTOCOL
    {
        /// <summary>
        /// These are the possible first bytes of a reply read by the command methods. ACK and NAK
        /// end the exchange, while ESC means a three-byte header and a data frame follow.
        /// </summary>
        const byte ACK = 0x06;
        const byte NAK = 0x15;
        const byte ESC = 0x1B;
        const byte TAB = 0x09;

        /// <summary>
        /// Command texts in the token syntax that Parsowanie understands. Spaces are stripped
        /// there, so 'ESC +o' goes out as the ESC char followed by '+' and 'o'.
        /// Analizuj_Ramke_Odpowiedzi compares the command text against these to pick how a reply is
        /// decoded.
        /// </summary>
        const string DF_ROZKAZ_ZAPYTAJ_O_BLAD = "ESC +o";
        const string DF_ROZKAZ_ZAPYTAJ_STATUS_MF = "ESC +f";

        /// <summary>
        /// Selects which table Parsowanie uses for Polish letters. Only 'CP852', 'MAZOVIA' and
        /// '8859-2' are recognised. Any other value leaves those letters unchanged, and Latin-1
        /// encoding then turns each of them into '?'.
        /// </summary>
        string _strona_kodowa = "CP852";

        /// <summary>
        /// Worked example: once Parsowanie removes the space, 'ESC' becomes the ESC char and
        /// 'STATUS_DLUGI' becomes a single char of value 0x0C, so the long status query is sent as
        /// three bytes. DF_KONTROLA_OBECNOSCI reads its reply as exactly 12 bytes.
        /// </summary>
        private string DF_ROZKAZ_ZAPYTAJ_O_STATUS_MECHANIZMU = "ESC +MECHANIZM_STATUS";
        private string DF_ROZKAZ_ZAPYTAJ_O_STATUS_DLUGI = "ESC +STATUS_DLUGI";

        /// <summary>
        /// Flags decoded from status byte number 1, which is index 4 of the 12-byte status reply,
        /// one bit each from 0x01 up to 0x80. They stay false until the first successful status
        /// query and are overwritten by each later one.
        /// </summary>
        private bool _naglowek_zostal_wydrukowany = false;
        private bool _otwarty_okres_sprzedazy = false;
        private bool _otwarty_paragon = false;
        private bool _faza_rozliczania_opakowan_zwrotnych = false;
        private bool _paragon_podsumowany = false;
        private bool _otwarta_faktura = false;
        private bool _podsumowana_faktura = false;
        private bool _wszystki_dane_nabywcy_wydrukowane = false;

        /// <summary>
        /// Flags from status byte number 2 (reply index 5). Bit 0x20 of that byte is not mapped to
        /// any flag.
        /// </summary>
        private bool _dane_sprzetowe_zapisane_w_PF = false;
        private bool _dane_producenta_zapisane_w_PF = false;
        private bool _numer_unikatowy_zapisany_w_PF = false;
        private bool _drukarka_w_trybie_fiskalnym = false;
        private bool _tabela_stawek_vat_zapisane_w_PF = false;
        private bool _PF_prawie_pelna = false;
        private bool _PF_pelna = false;

        /// <summary>
        /// Flags from status byte number 3 (reply index 6), with all eight bits mapped.
        /// </summary>
        private bool _tryb_fiskalny = false;
        private bool _drukarka_jest_zajeta = false;
        private bool _blad_zegara_RTC = false;
        private bool _skazowana_pamiec_RAM = false;
        private bool _dokument_niefiskalny_w_trakcie_druku = false;
        private bool _naglowek_sklepu_jest_zdefiniowany = false;
        private bool _raport_okresowy_w_trakcie_druku = false;
        private bool _bufor_drukarki_jest_pusty = false;

        /// <summary>
        /// Flags from status byte number 4 (reply index 7); bits 0x01 and 0x80 are not mapped.
        /// DF_Wyslij_Rozkaz_Z_Potwierdzeniem checks _siec_zasilajaca_obecna when the printer does
        /// not report on-line.
        /// </summary>
        private bool _PF_jest_podlaczona = false;
        private bool _zwora_serwisanta_w_pozycji_aktywnej = false;
        private bool _wyswietlacz_jest_podlaczony = false;
        private bool _wyswietlacz_alfanumeryczny = false;
        private bool _protokol_Xon_Xoff_wybrany = false;
        private bool _siec_zasilajaca_obecna = false;

        /// <summary>
        /// Flags from status byte number 5 (reply index 8). Bit 0x08, _drukarka_pracuje_on_line, is
        /// the one bit that Status_Drukarki turns into ON-LINE or OFF-LINE.
        /// </summary>
        private bool _sygnal_otwarcia_szuflady = false;
        private bool _drukarka_pracuje_on_line = false;
        private bool _pokrywa_drukarki_zamknieta = false;
        private bool _przycisk_wysuwu_papieru_przycisniety = false;

        /// <summary>
        /// Flags from status byte number 6 (reply index 9), using bits 0x08 and 0x20.
        /// </summary>
        private bool _blad_obcinacza = false;
        private bool _blad_crc_firmware_mechanizmu_drukujacego = false;

        /// <summary>
        /// Flags from status byte number 7 (reply index 10), using bits 0x02 and 0x08. Reply index
        /// 11 maps to number 8, which has no branch, so that last byte is kept only in _STATUS_DF.
        /// </summary>
        private bool _czujnik_zblizania_sie_konca_papieru = false;
        private bool _czujnik_konca_papieru = false;


        /// <summary>
        /// Read-only views of the decoded flags. They show the result of the most recent successful
        /// status query, not a live reading, so call DF_KONTROLA_OBECNOSCI or Status_Drukarki first
        /// when fresh values matter.
        /// </summary>
        public bool DF_STATUS_naglowek_zostal_wydrukowany { get { return _naglowek_zostal_wydrukowany; } }
        public bool DF_STATUS_otwarty_okres_sprzedazy { get { return _otwarty_okres_sprzedazy; } }
        public bool DF_STATUS_otwarty_paragon { get { return _otwarty_paragon; } }
        public bool DF_STATUS_faza_rozliczania_opakowan_zwrotnych { get { return _faza_rozliczania_opakowan_zwrotnych; } }
        public bool DF_STATUS_paragon_podsumowany { get { return _paragon_podsumowany; } }
        public bool DF_STATUS_otwarta_faktura { get { return _otwarta_faktura; } }
        public bool DF_STATUS_podsumowana_faktura { get { return _podsumowana_faktura; } }
        public bool DF_STATUS_wszystki_dane_nabywcy_wydrukowane { get { return _wszystki_dane_nabywcy_wydrukowane; } }

        public bool DF_STATUS_dane_sprzetowe_zapisane_w_PF { get { return _dane_sprzetowe_zapisane_w_PF; } }
        public bool DF_STATUS_dane_producenta_zapisane_w_PF { get { return _dane_producenta_zapisane_w_PF; } }
        public bool DF_STATUS_numer_unikatowy_zapisany_w_PF { get { return _numer_unikatowy_zapisany_w_PF; } }
        public bool DF_STATUS_drukarka_w_trybie_fiskalnym { get { return _drukarka_w_trybie_fiskalnym; } }
        public bool DF_STATUS_tabela_stawek_vat_zapisane_w_PF { get { return _tabela_stawek_vat_zapisane_w_PF; } }
        public bool DF_STATUS_PF_prawie_pelna { get { return _PF_prawie_pelna; } }
        public bool DF_STATUS_PF_pelna { get { return _PF_pelna; } }

        public bool DF_STATUS_tryb_fiskalny { get { return _tryb_fiskalny; } }
        public bool DF_STATUS_drukarka_jest_zajeta { get { return _drukarka_jest_zajeta; } }
        public bool DF_STATUS_blad_zegara_RTC { get { return _blad_zegara_RTC; } }
        public bool DF_STATUS_skazowana_pamiec_RAM { get { return _skazowana_pamiec_RAM; } }
        public bool DF_STATUS_dokument_niefiskalny_w_trakcie_druku { get { return _dokument_niefiskalny_w_trakcie_druku; } }
        public bool DF_STATUS_naglowek_sklepu_jest_zdefiniowany { get { return _naglowek_sklepu_jest_zdefiniowany; } }
        public bool DF_STATUS_raport_okresowy_w_trakcie_druku { get { return _raport_okresowy_w_trakcie_druku; } }
        public bool DF_STATUS_bufor_drukarki_jest_pusty { get { return _bufor_drukarki_jest_pusty; } }

        public bool DF_STATUS_PF_jest_podlaczona { get { return _PF_jest_podlaczona; } }
        public bool DF_STATUS_zwora_serwisanta_w_pozycji_aktywnej { get { return _zwora_serwisanta_w_pozycji_aktywnej; } }
        public bool DF_STATUS_wyswietlacz_jest_podlaczony { get { return _wyswietlacz_jest_podlaczony; } }
        public bool DF_STATUS_wyswietlacz_alfanumeryczny { get { return _wyswietlacz_alfanumeryczny; } }
        public bool DF_STATUS_protokol_Xon_Xoff_wybrany { get { return _protokol_Xon_Xoff_wybrany; } }
        public bool DF_STATUS_siec_zasilajaca_obecna { get { return _siec_zasilajaca_obecna; } }

        public bool DF_STATUS_sygnal_otwarcia_szuflady { get { return _sygnal_otwarcia_szuflady; } }
        public bool DF_STATUS_drukarka_pracuje_on_line { get { return _drukarka_pracuje_on_line; } }
        public bool DF_STATUS_pokrywa_drukarki_zamknieta { get { return _pokrywa_drukarki_zamknieta; } }
        public bool DF_STATUS_przycisk_wysuwu_papieru_przycisniety { get { return _przycisk_wysuwu_papieru_przycisniety; } }

        public bool DF_STATUS_blad_obcinacza { get { return _blad_obcinacza; } }
        public bool DF_STATUS_blad_crc_firmware_mechanizmu_drukujacego { get { return _blad_crc_firmware_mechanizmu_drukujacego; } }

        public bool DF_STATUS_czujnik_zblizania_sie_konca_papieru { get { return _czujnik_zblizania_sie_konca_papieru; } }
        public bool DF_STATUS_czujnik_konca_papieru { get { return _czujnik_konca_papieru; } }

        /// <summary>
        /// Shared receive buffer. The command methods cut it to 4 bytes, then grow it to header
        /// plus frame length, so after an 'ODCZYT' result its length equals the whole frame and the
        /// caller reads the reply from here. Array.Resize puts a new array in the field, so a
        /// reference taken earlier does not see the new data.
        /// </summary>
        public byte[] Buffor = new byte[2048];

        /// <summary>
        /// Holds ex.ToString() of the last exception caught by a command method. The command method
        /// also returns that same text as its result.
        /// </summary>
        private string Ostatni_blad_fatalny = "";

        /// <summary>
        /// The link kind ('TCP', 'RS' or 'RDP') and its target (host, COM port name or slot number
        /// as text). DF_Connect sets them, and DF_Zapytaj_o_blad, DF_Connection_Status,
        /// DF_Wyslij_Rozkaz_Z_Potwierdzeniem and RAW_Wyslij dispatch on them. Until DF_Connect runs
        /// they are empty, so those methods send nothing and return empty or false.
        /// </summary>
        private string _interface_nazwa = "";
        private string _interface = "";
        /// <summary>
        /// There is one object per link kind, and only the one matching _interface is used. Each
        /// TCP connect replaces DF_Socket with a new TcpClient.
        /// </summary>
        MySqlConnection _connection = new MySqlConnection();
        DF_MySQL _DB = new DF_MySQL();
        TcpClient DF_Socket = new TcpClient();
        SerialPort ComPort = new SerialPort();

        /// <summary>
        /// Copy of the last 12-byte long status reply. It is written only after all 12 bytes have
        /// arrived.
        /// </summary>
        byte[] _STATUS_DF = new byte[12];

        /// <summary>
        /// Asks the system for the current serial port names on every read.
        /// </summary>
        public string[] ListaPortow { get { return SerialPort.GetPortNames(); } }

        /// <summary>
        /// Connection settings kept as text and parsed only when a link is opened. DF_Connect
        /// parses TCP_port with Convert.ToUInt16, and OpenPort parses the serial values with
        /// Convert.ToInt32 and Enum.Parse. Parity and stop bits must therefore be enum names such
        /// as 'None' or 'One'.
        /// </summary>
        public string TCP_port { get { return _TCP_port; } set { _TCP_port = value; } }
        public string port { get { return _port; } set { _port = value; } }
        public string speed { get { return _speed; } set { _speed = value; } }
        public string data_bits { get { return _data_bits; } set { _data_bits = value; } }
        public string stop_bits { get { return _stop_bits; } set { _stop_bits = value; } }
        public string parity { get { return _parity; } set { _parity = value; } }
        public string flow_control { get { return _flow_control; } set { _flow_control = value; } }
        /// <summary>
        /// Parsowanie reads this on every command, so a change takes effect from the next command
        /// on.
        /// </summary>
        public string Strona_Kodowa { get { return _strona_kodowa; } set { _strona_kodowa = value; } }
        
        public bool IsOpen { get { return ComPort.IsOpen; } }
        public int BytesToRead { get { return ComPort.BytesToRead; } }
        /// <summary>
        /// Slot number passed to the database calls on the RDP link. DF_Connect also stores it as
        /// text in _interface_nazwa.
        /// </summary>
        public int RDP_Sesja { get { return _nr_Sesji; } set { _nr_Sesji = value; } }

        /// <summary>
        /// Returns the internal array itself, so a caller's reference also shows later status
        /// queries.
        /// </summary>
        public byte[] DF_Status { get { return _STATUS_DF; } }
        /// <summary>
        /// The command methods also write this when they catch an exception.
        /// </summary>
        public string DF_Error { get { return Ostatni_blad_fatalny; } set { Ostatni_blad_fatalny = value; } }

        private string _TCP_port;
        private string _port;
        private string _speed;
        private string _data_bits;
        private string _stop_bits;
        private string _parity;
        private string _flow_control;
        /// <summary>
        /// Total length of the last frame read, including the 4 header bytes.
        /// </summary>
        private int ilosc_danych_odebranych = 0;
        private int _nr_Sesji;
        /// <summary>
        /// Stream of the current TCP connection, assigned in DF_Connect. TCP_Write, TCP_Read and
        /// DF_KONTROLA_OBECNOSCI all use it, so a TCP connect must succeed before any TCP command.
        /// </summary>
        private NetworkStream stm;
        
        /// <summary>
        /// Counts read timeouts after which the printer still answered the status query.
        /// DF_Wyslij_Rozkaz_Z_Potwierdzeniem resets it to zero, so after a command it shows how
        /// many extra waits that command needed.
        /// </summary>
        private int oczekiwanie_liczba = 0;
        public int DF_Liczba_Read_Time_Out { get { return oczekiwanie_liczba; } }

        /// <summary>
        /// Loads serial settings from config.xml in the process's current directory. Each
        /// /CONFIG/SERIAL node overwrites the same fields, so the last node wins. A missing file or
        /// child element throws; that is caught and shown in a message box, and fields already
        /// assigned keep their values. TCP_port and Strona_Kodowa are not read here.
        /// </summary>
        public void LoadFromConfigFile()
        {
            try
            {
                XmlDocument CONFIG = new XmlDocument();
                CONFIG.Load(System.Environment.CurrentDirectory + "\\config.xml");

                XmlNodeList nod = CONFIG.SelectNodes("/CONFIG/SERIAL");
                foreach (XmlNode no in nod)
                {
                    _port = no.SelectSingleNode("Port").InnerText;
                    _speed = no.SelectSingleNode("Speed").InnerText;
                    _data_bits = no.SelectSingleNode("DataBits").InnerText;
                    _stop_bits = no.SelectSingleNode("StopBits").InnerText;
                    _parity = no.SelectSingleNode("Parity").InnerText;
                    _flow_control = no.SelectSingleNode("FlowControl").InnerText;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas ładowania pliku config.xml !\r\n Błąd: " + ex);
            }           
            
        }

        /// <summary>
        /// Opens the serial port with the stored settings. It returns 0 on success, and 1 if the
        /// port was already open, the name is empty, or Open throws. The conversions of _speed,
        /// _parity, _stop_bits and _data_bits run outside the try, so unset or misspelled values
        /// throw to the caller instead of returning 1.
        /// </summary>
        public int OpenPort(string Port)
        {
            int port_otwarty = 0;
            
            if (!ComPort.IsOpen)
            {
                if (Port != null && Port != "")
                {
                    ComPort.PortName = Port;
                    ComPort.BaudRate = Convert.ToInt32(_speed);
                    ComPort.Parity = (Parity)Enum.Parse(typeof(Parity), _parity);
                    ComPort.StopBits = (StopBits)Enum.Parse(typeof(StopBits), _stop_bits);
                    ComPort.DataBits = Convert.ToInt32(_data_bits);
                    // Latin-1 maps chars 0–255 one-to-one to bytes. This lets RS_Write(string)
                    // send the raw chars that Parsowanie produced unchanged.
                    ComPort.Encoding = Encoding.GetEncoding(28591);
                    // A read blocks for up to 6 s before throwing TimeoutException. RS_Read treats
                    // that exception as the cue to check whether the printer is still present.
                    ComPort.ReadTimeout = 6000;
                    ComPort.WriteTimeout = 6000;
                    ComPort.ReadBufferSize = 2048;
                    try
                    {
                        ComPort.Open();
                        port_otwarty = 0;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Błąd otwarcia portu !\r\n Błąd: " + ex);
                        port_otwarty = 1;
                    }
                }
                else
                {
                    MessageBox.Show("Nie wybrano portu !");
                    port_otwarty = 1;
                }
            }
            else
                port_otwarty = 1;

            return port_otwarty;
        }

        public void ClosePort()
        {
            this.ComPort.Close();
        }

        /// <summary>
        /// Reads exactly count bytes into buffer starting at offset. It loops because
        /// SerialPort.Read may return fewer bytes than requested. A timeout comes out of Read as
        /// TimeoutException, and the IOException covers the loop ending with bytes still missing.
        /// </summary>
        private void RS_ReadExact(byte[] buffer, int offset, int count)
        {
            int read;
            while (count > 0 && (read = ComPort.Read(buffer, offset, count)) > 0)
            {
                count -= read;
                offset += read;
            }

            if (count != 0)
                throw new IOException();
        }

        /// <summary>
        /// Fills buffer with exactly count bytes and keeps waiting while the printer keeps
        /// answering. On each timeout it sends the long status query. If that succeeds, the wait is
        /// counted in oczekiwanie_liczba and the read starts again. If it fails, the method gives
        /// up and returns the error text instead of 'OK'.
        /// </summary>
        public string RS_Read(byte[] buffer, int offset, int count)
        {
            string wynik_operacji="";
            bool drukarka_obecna = true;
            bool kontynuuj = false;

            do
            {
                try
                {
                    RS_ReadExact(buffer, offset, count);
                    wynik_operacji = "OK";
                    kontynuuj = true;
                }
                catch (TimeoutException)
                {
                    // DF_KONTROLA_OBECNOSCI reads with RS_ReadExact directly rather than through
                    // this method, so a timeout inside the probe ends the probe instead of coming
                    // back here.
                    drukarka_obecna = DF_KONTROLA_OBECNOSCI("RS");

                    if (drukarka_obecna == true)
                    {
                        kontynuuj = false;
                        oczekiwanie_liczba++;
                    }
                    else
                    {
                        kontynuuj = true;
                        wynik_operacji = "BRAK KOMUNIKACJI Z DRUKARKĄ !";
                    }
                }
            } while (kontynuuj==false);

            return wynik_operacji;
        }

        /// <summary>
        /// Writes the string through ComPort.Encoding (Latin-1, set in OpenPort), one byte per
        /// char, and returns the char count. Any error is shown in a message box and reported as 0
        /// rather than thrown.
        /// </summary>
        public int RS_Write(string str)
        {
            try
            {
                ComPort.Write(str);
                return str.Length;
            }
            catch (Exception ex) 
            {
                MessageBox.Show("Błąd wysyłania danych do portu !\r\n Błąd: " + ex);
                return 0;                
            }
        }

        /// <summary>
        /// Turns a command in token form into the raw chars to send, using string replacements in a
        /// fixed order in which each step sees the output of the earlier ones. Example: 'ESC MFB1
        /// =0x41 ~x' first loses its spaces. Then MFB1 becomes char 0x81, ESC becomes 0x1B, '~'
        /// becomes a space and '=0x41' becomes 'A', giving 0x1B 0x81 'A' ' ' 'x'.
        /// </summary>
        private string Parsowanie(string Rozkaz)
        {
            // All spaces are removed first, so a space meant for the printer must be written as
            // '~' or '=0x20'.
            Rozkaz = Rozkaz.Replace(" ", "");
            Rozkaz = Rozkaz.Replace("\r\n ", "");
            // MFB1 and MFB2 must be replaced before MFB. Otherwise MFB would consume their first
            // three letters and leave a stray '1' or '2'.
            Rozkaz = Rozkaz.Replace("MFB1", "" + ((char)0x81) + "");
            Rozkaz = Rozkaz.Replace("MFB2", "" + ((char)0x82) + "");
            Rozkaz = Rozkaz.Replace("ESC", "" + ((char)ESC) + "");
            Rozkaz = Rozkaz.Replace("MFB", "" + ((char)0x80) + "");
            Rozkaz = Rozkaz.Replace("MFE", "" + ((char)0x83) + "");
            // SEP and NUL both become char 0. These word tokens and LF are matched anywhere in the
            // text, including inside ordinary words.
            Rozkaz = Rozkaz.Replace("SEP", "" + ((char)0x00) + "");
            Rozkaz = Rozkaz.Replace("LF", "\n");
            // Apostrophes are dropped and '~' becomes a space. The =0x27 and =0x7E escapes further
            // down run later, so they are the way to send a literal apostrophe or tilde.
            Rozkaz = Rozkaz.Replace("'", "");
            Rozkaz = Rozkaz.Replace("~", " ");
            Rozkaz = Rozkaz.Replace("SPACE", "");
            Rozkaz = Rozkaz.Replace("NUL", "" + ((char)0) + "");

            // These two words become single control chars. They are what the two private query
            // fields above depend on to form their three-byte commands.
            Rozkaz = Rozkaz.Replace("MECHANIZM_STATUS", "" + ((char)0x09) + "");
            Rozkaz = Rozkaz.Replace("STATUS_DLUGI", "" + ((char)0x0C) + "");


            // '=0x' followed by two uppercase hex digits becomes the char of that value, from 0x01
            // to 0xFF. Replace is case-sensitive, so '=0x1b' stays as text, and there is no
            // '=0x00' (use SEP or NUL). The escapes run from 0x01 upward, so the output of one can
            // combine with the text after it into an escape that a later line replaces.
            Rozkaz = Rozkaz.Replace("=0x01", "" + ((char)0x01) + "");
            Rozkaz = Rozkaz.Replace("=0x02", "" + ((char)0x02) + "");
            Rozkaz = Rozkaz.Replace("=0x03", "" + ((char)0x03) + "");
            Rozkaz = Rozkaz.Replace("=0x04", "" + ((char)0x04) + "");
            Rozkaz = Rozkaz.Replace("=0x05", "" + ((char)0x05) + "");
            Rozkaz = Rozkaz.Replace("=0x06", "" + ((char)0x06) + "");
            Rozkaz = Rozkaz.Replace("=0x07", "" + ((char)0x07) + "");
            Rozkaz = Rozkaz.Replace("=0x08", "" + ((char)0x08) + "");
            Rozkaz = Rozkaz.Replace("=0x09", "" + ((char)0x09) + "");
            Rozkaz = Rozkaz.Replace("=0x0A", "" + ((char)0x0A) + "");
            Rozkaz = Rozkaz.Replace("=0x0B", "" + ((char)0x0B) + "");
            Rozkaz = Rozkaz.Replace("=0x0C", "" + ((char)0x0C) + "");
            Rozkaz = Rozkaz.Replace("=0x0D", "" + ((char)0x0D) + "");
            Rozkaz = Rozkaz.Replace("=0x0E", "" + ((char)0x0E) + "");
            Rozkaz = Rozkaz.Replace("=0x0F", "" + ((char)0x0F) + "");

            Rozkaz = Rozkaz.Replace("=0x10", "" + ((char)0x10) + "");
            Rozkaz = Rozkaz.Replace("=0x11", "" + ((char)0x11) + "");
            Rozkaz = Rozkaz.Replace("=0x12", "" + ((char)0x12) + "");
            Rozkaz = Rozkaz.Replace("=0x13", "" + ((char)0x13) + "");
            Rozkaz = Rozkaz.Replace("=0x14", "" + ((char)0x14) + "");
            Rozkaz = Rozkaz.Replace("=0x15", "" + ((char)0x15) + "");
            Rozkaz = Rozkaz.Replace("=0x16", "" + ((char)0x16) + "");
            Rozkaz = Rozkaz.Replace("=0x17", "" + ((char)0x17) + "");
            Rozkaz = Rozkaz.Replace("=0x18", "" + ((char)0x18) + "");
            Rozkaz = Rozkaz.Replace("=0x19", "" + ((char)0x19) + "");
            Rozkaz = Rozkaz.Replace("=0x1A", "" + ((char)0x1A) + "");
            Rozkaz = Rozkaz.Replace("=0x1B", "" + ((char)0x1B) + "");
            Rozkaz = Rozkaz.Replace("=0x1C", "" + ((char)0x1C) + "");
            Rozkaz = Rozkaz.Replace("=0x1D", "" + ((char)0x1D) + "");
            Rozkaz = Rozkaz.Replace("=0x1E", "" + ((char)0x1E) + "");
            Rozkaz = Rozkaz.Replace("=0x1F", "" + ((char)0x1F) + "");

            // From 0x20 on, the escapes are written as literal characters instead of casts.
            Rozkaz = Rozkaz.Replace("=0x20", " ");
            Rozkaz = Rozkaz.Replace("=0x21", "!");
            Rozkaz = Rozkaz.Replace("=0x22", "\"");
            Rozkaz = Rozkaz.Replace("=0x23", "\x0023");
            Rozkaz = Rozkaz.Replace("=0x24", "\x0024");
            Rozkaz = Rozkaz.Replace("=0x25", "\x0025");
            Rozkaz = Rozkaz.Replace("=0x26", "\x0026");
            Rozkaz = Rozkaz.Replace("=0x27", "\x0027");
            Rozkaz = Rozkaz.Replace("=0x28", "\x0028");
            Rozkaz = Rozkaz.Replace("=0x29", "\x0029");
            Rozkaz = Rozkaz.Replace("=0x2A", "\x002A");
            Rozkaz = Rozkaz.Replace("=0x2B", "\x002B");
            Rozkaz = Rozkaz.Replace("=0x2C", "\x002C");
            Rozkaz = Rozkaz.Replace("=0x2D", "\x002D");
            Rozkaz = Rozkaz.Replace("=0x2E", "\x002E");
            Rozkaz = Rozkaz.Replace("=0x2F", "\x002F");

            Rozkaz = Rozkaz.Replace("=0x30", "\x0030");
            Rozkaz = Rozkaz.Replace("=0x31", "\x0031");
            Rozkaz = Rozkaz.Replace("=0x32", "\x0032");
            Rozkaz = Rozkaz.Replace("=0x33", "\x0033");
            Rozkaz = Rozkaz.Replace("=0x34", "\x0034");
            Rozkaz = Rozkaz.Replace("=0x35", "\x0035");
            Rozkaz = Rozkaz.Replace("=0x36", "\x0036");
            Rozkaz = Rozkaz.Replace("=0x37", "\x0037");
            Rozkaz = Rozkaz.Replace("=0x38", "\x0038");
            Rozkaz = Rozkaz.Replace("=0x39", "\x0039");
            Rozkaz = Rozkaz.Replace("=0x3A", "\x003A");
            Rozkaz = Rozkaz.Replace("=0x3B", "\x003B");
            Rozkaz = Rozkaz.Replace("=0x3C", "\x003C");
            Rozkaz = Rozkaz.Replace("=0x3D", "\x003D");
            Rozkaz = Rozkaz.Replace("=0x3E", "\x003E");
            Rozkaz = Rozkaz.Replace("=0x3F", "\x003F");

            Rozkaz = Rozkaz.Replace("=0x40", "\x0040");
            Rozkaz = Rozkaz.Replace("=0x41", "A");
            Rozkaz = Rozkaz.Replace("=0x42", "B");
            Rozkaz = Rozkaz.Replace("=0x43", "C");
            Rozkaz = Rozkaz.Replace("=0x44", "D");
            Rozkaz = Rozkaz.Replace("=0x45", "E");
            Rozkaz = Rozkaz.Replace("=0x46", "F");
            Rozkaz = Rozkaz.Replace("=0x47", "G");
            Rozkaz = Rozkaz.Replace("=0x48", "H");
            Rozkaz = Rozkaz.Replace("=0x49", "I");
            Rozkaz = Rozkaz.Replace("=0x4A", "J");
            Rozkaz = Rozkaz.Replace("=0x4B", "K");
            Rozkaz = Rozkaz.Replace("=0x4C", "L");
            Rozkaz = Rozkaz.Replace("=0x4D", "M");
            Rozkaz = Rozkaz.Replace("=0x4E", "N");
            Rozkaz = Rozkaz.Replace("=0x4F", "O");

            Rozkaz = Rozkaz.Replace("=0x50", "P");
            Rozkaz = Rozkaz.Replace("=0x51", "Q");
            Rozkaz = Rozkaz.Replace("=0x52", "R");
            Rozkaz = Rozkaz.Replace("=0x53", "S");
            Rozkaz = Rozkaz.Replace("=0x54", "T");
            Rozkaz = Rozkaz.Replace("=0x55", "U");
            Rozkaz = Rozkaz.Replace("=0x56", "V");
            Rozkaz = Rozkaz.Replace("=0x57", "W");
            Rozkaz = Rozkaz.Replace("=0x58", "X");
            Rozkaz = Rozkaz.Replace("=0x59", "Y");
            Rozkaz = Rozkaz.Replace("=0x5A", "Z");
            Rozkaz = Rozkaz.Replace("=0x5B", "\x005B");
            Rozkaz = Rozkaz.Replace("=0x5C", "\x005C");
            Rozkaz = Rozkaz.Replace("=0x5D", "\x005D");
            Rozkaz = Rozkaz.Replace("=0x5E", "\x005E");
            Rozkaz = Rozkaz.Replace("=0x5F", "\x005F");

            Rozkaz = Rozkaz.Replace("=0x60", "`");
            Rozkaz = Rozkaz.Replace("=0x61", "a");
            Rozkaz = Rozkaz.Replace("=0x62", "b");
            Rozkaz = Rozkaz.Replace("=0x63", "c");
            Rozkaz = Rozkaz.Replace("=0x64", "d");
            Rozkaz = Rozkaz.Replace("=0x65", "e");
            Rozkaz = Rozkaz.Replace("=0x66", "f");
            Rozkaz = Rozkaz.Replace("=0x67", "g");
            Rozkaz = Rozkaz.Replace("=0x68", "h");
            Rozkaz = Rozkaz.Replace("=0x69", "i");
            Rozkaz = Rozkaz.Replace("=0x6A", "j");
            Rozkaz = Rozkaz.Replace("=0x6B", "k");
            Rozkaz = Rozkaz.Replace("=0x6C", "l");
            Rozkaz = Rozkaz.Replace("=0x6D", "m");
            Rozkaz = Rozkaz.Replace("=0x6E", "n");
            Rozkaz = Rozkaz.Replace("=0x6F", "o");

            Rozkaz = Rozkaz.Replace("=0x70", "p");
            Rozkaz = Rozkaz.Replace("=0x71", "q");
            Rozkaz = Rozkaz.Replace("=0x72", "r");
            Rozkaz = Rozkaz.Replace("=0x73", "s");
            Rozkaz = Rozkaz.Replace("=0x74", "t");
            Rozkaz = Rozkaz.Replace("=0x75", "u");
            Rozkaz = Rozkaz.Replace("=0x76", "v");
            Rozkaz = Rozkaz.Replace("=0x77", "w");
            Rozkaz = Rozkaz.Replace("=0x78", "x");
            Rozkaz = Rozkaz.Replace("=0x79", "y");
            Rozkaz = Rozkaz.Replace("=0x7A", "z");
            Rozkaz = Rozkaz.Replace("=0x7B", "{");
            Rozkaz = Rozkaz.Replace("=0x7C", "|");
            Rozkaz = Rozkaz.Replace("=0x7D", "}");
            Rozkaz = Rozkaz.Replace("=0x7E", "~");
            Rozkaz = Rozkaz.Replace("=0x7F", "" + ((char)0x7F) + "");

            Rozkaz = Rozkaz.Replace("=0x80", "" + ((char)0x80) + "");
            Rozkaz = Rozkaz.Replace("=0x81", "" + ((char)0x81) + "");
            Rozkaz = Rozkaz.Replace("=0x82", "" + ((char)0x82) + "");
            Rozkaz = Rozkaz.Replace("=0x83", "" + ((char)0x83) + "");
            Rozkaz = Rozkaz.Replace("=0x84", "" + ((char)0x84) + "");
            Rozkaz = Rozkaz.Replace("=0x85", "" + ((char)0x85) + "");
            Rozkaz = Rozkaz.Replace("=0x86", "" + ((char)0x86) + "");
            Rozkaz = Rozkaz.Replace("=0x87", "" + ((char)0x87) + "");
            Rozkaz = Rozkaz.Replace("=0x88", "" + ((char)0x88) + "");
            Rozkaz = Rozkaz.Replace("=0x89", "" + ((char)0x89) + "");
            Rozkaz = Rozkaz.Replace("=0x8A", "" + ((char)0x8A) + "");
            Rozkaz = Rozkaz.Replace("=0x8B", "" + ((char)0x8B) + "");
            Rozkaz = Rozkaz.Replace("=0x8C", "" + ((char)0x8C) + "");
            Rozkaz = Rozkaz.Replace("=0x8D", "" + ((char)0x8D) + "");
            Rozkaz = Rozkaz.Replace("=0x8E", "" + ((char)0x8E) + "");
            Rozkaz = Rozkaz.Replace("=0x8F", "" + ((char)0x8F) + "");

            Rozkaz = Rozkaz.Replace("=0x90", "" + ((char)0x90) + "");
            Rozkaz = Rozkaz.Replace("=0x91", "" + ((char)0x91) + "");
            Rozkaz = Rozkaz.Replace("=0x92", "" + ((char)0x92) + "");
            Rozkaz = Rozkaz.Replace("=0x93", "" + ((char)0x93) + "");
            Rozkaz = Rozkaz.Replace("=0x94", "" + ((char)0x94) + "");
            Rozkaz = Rozkaz.Replace("=0x95", "" + ((char)0x95) + "");
            Rozkaz = Rozkaz.Replace("=0x96", "" + ((char)0x96) + "");
            Rozkaz = Rozkaz.Replace("=0x97", "" + ((char)0x97) + "");
            Rozkaz = Rozkaz.Replace("=0x98", "" + ((char)0x98) + "");
            Rozkaz = Rozkaz.Replace("=0x99", "" + ((char)0x99) + "");
            Rozkaz = Rozkaz.Replace("=0x9A", "" + ((char)0x9A) + "");
            Rozkaz = Rozkaz.Replace("=0x9B", "" + ((char)0x9B) + "");
            Rozkaz = Rozkaz.Replace("=0x9C", "" + ((char)0x9C) + "");
            Rozkaz = Rozkaz.Replace("=0x9D", "" + ((char)0x9D) + "");
            Rozkaz = Rozkaz.Replace("=0x9E", "" + ((char)0x9E) + "");
            Rozkaz = Rozkaz.Replace("=0x9F", "" + ((char)0x9F) + "");

            Rozkaz = Rozkaz.Replace("=0xA0", "" + ((char)0xA0) + "");
            Rozkaz = Rozkaz.Replace("=0xA1", "¡");
            Rozkaz = Rozkaz.Replace("=0xA2", "¢");
            Rozkaz = Rozkaz.Replace("=0xA3", "£");
            Rozkaz = Rozkaz.Replace("=0xA4", "¤");
            Rozkaz = Rozkaz.Replace("=0xA5", "¥");
            Rozkaz = Rozkaz.Replace("=0xA6", "¦");
            Rozkaz = Rozkaz.Replace("=0xA7", "§");
            Rozkaz = Rozkaz.Replace("=0xA8", "¨");
            Rozkaz = Rozkaz.Replace("=0xA9", "©");
            Rozkaz = Rozkaz.Replace("=0xAA", "ª");
            Rozkaz = Rozkaz.Replace("=0xAB", "«");
            Rozkaz = Rozkaz.Replace("=0xAC", "¬");
            Rozkaz = Rozkaz.Replace("=0xAD", "" + ((char)0xAD) + "");
            Rozkaz = Rozkaz.Replace("=0xAE", "®");
            Rozkaz = Rozkaz.Replace("=0xAF", "¯");

            Rozkaz = Rozkaz.Replace("=0xB0", "°");
            Rozkaz = Rozkaz.Replace("=0xB1", "±");
            Rozkaz = Rozkaz.Replace("=0xB2", "²");
            Rozkaz = Rozkaz.Replace("=0xB3", "³");
            Rozkaz = Rozkaz.Replace("=0xB4", "´");
            Rozkaz = Rozkaz.Replace("=0xB5", "µ");
            Rozkaz = Rozkaz.Replace("=0xB6", "¶");
            Rozkaz = Rozkaz.Replace("=0xB7", "·");
            Rozkaz = Rozkaz.Replace("=0xB8", "¸");
            Rozkaz = Rozkaz.Replace("=0xB9", "¹");
            Rozkaz = Rozkaz.Replace("=0xBA", "º");
            Rozkaz = Rozkaz.Replace("=0xBB", "»");
            Rozkaz = Rozkaz.Replace("=0xBC", "¼");
            Rozkaz = Rozkaz.Replace("=0xBD", "½");
            Rozkaz = Rozkaz.Replace("=0xBE", "¾");
            Rozkaz = Rozkaz.Replace("=0xBF", "¿");

            Rozkaz = Rozkaz.Replace("=0xC0", "À");
            Rozkaz = Rozkaz.Replace("=0xC1", "Á");
            Rozkaz = Rozkaz.Replace("=0xC2", "Â");
            Rozkaz = Rozkaz.Replace("=0xC3", "Ã");
            Rozkaz = Rozkaz.Replace("=0xC4", "Ä");
            Rozkaz = Rozkaz.Replace("=0xC5", "Å");
            Rozkaz = Rozkaz.Replace("=0xC6", "Æ");
            Rozkaz = Rozkaz.Replace("=0xC7", "Ç");
            Rozkaz = Rozkaz.Replace("=0xC8", "È");
            Rozkaz = Rozkaz.Replace("=0xC9", "É");
            Rozkaz = Rozkaz.Replace("=0xCA", "Ê");
            Rozkaz = Rozkaz.Replace("=0xCB", "Ë");
            Rozkaz = Rozkaz.Replace("=0xCC", "Ì");
            Rozkaz = Rozkaz.Replace("=0xCD", "Í");
            Rozkaz = Rozkaz.Replace("=0xCE", "Î");
            Rozkaz = Rozkaz.Replace("=0xCF", "Ï");
            Rozkaz = Rozkaz.Replace("=0xD0", "Ð");
            Rozkaz = Rozkaz.Replace("=0xD1", "Ñ");
            Rozkaz = Rozkaz.Replace("=0xD2", "Ò");
            Rozkaz = Rozkaz.Replace("=0xD3", "Ó");
            Rozkaz = Rozkaz.Replace("=0xD4", "Ô");
            Rozkaz = Rozkaz.Replace("=0xD5", "Õ");
            Rozkaz = Rozkaz.Replace("=0xD6", "Ö");
            Rozkaz = Rozkaz.Replace("=0xD7", "×");
            Rozkaz = Rozkaz.Replace("=0xD8", "Ø");
            Rozkaz = Rozkaz.Replace("=0xD9", "Ù");
            Rozkaz = Rozkaz.Replace("=0xDA", "Ú");
            Rozkaz = Rozkaz.Replace("=0xDB", "Û");
            Rozkaz = Rozkaz.Replace("=0xDC", "Ü");
            Rozkaz = Rozkaz.Replace("=0xDD", "Ý");
            Rozkaz = Rozkaz.Replace("=0xDE", "Þ");
            Rozkaz = Rozkaz.Replace("=0xDF", "ß");

            Rozkaz = Rozkaz.Replace("=0xE0", "à");
            Rozkaz = Rozkaz.Replace("=0xE1", "á");
            Rozkaz = Rozkaz.Replace("=0xE2", "â");
            Rozkaz = Rozkaz.Replace("=0xE3", "ã");
            Rozkaz = Rozkaz.Replace("=0xE4", "ä");
            Rozkaz = Rozkaz.Replace("=0xE5", "å");
            Rozkaz = Rozkaz.Replace("=0xE6", "æ");
            Rozkaz = Rozkaz.Replace("=0xE7", "ç");
            Rozkaz = Rozkaz.Replace("=0xE8", "è");
            Rozkaz = Rozkaz.Replace("=0xE9", "é");
            Rozkaz = Rozkaz.Replace("=0xEA", "ê");
            Rozkaz = Rozkaz.Replace("=0xEB", "ë");
            Rozkaz = Rozkaz.Replace("=0xEC", "ì");
            Rozkaz = Rozkaz.Replace("=0xED", "í");
            Rozkaz = Rozkaz.Replace("=0xEE", "î");
            Rozkaz = Rozkaz.Replace("=0xEF", "ï");
            Rozkaz = Rozkaz.Replace("=0xF0", "ð");
            Rozkaz = Rozkaz.Replace("=0xF1", "ñ");
            Rozkaz = Rozkaz.Replace("=0xF2", "ò");
            Rozkaz = Rozkaz.Replace("=0xF3", "ó");
            Rozkaz = Rozkaz.Replace("=0xF4", "ô");
            Rozkaz = Rozkaz.Replace("=0xF5", "õ");
            Rozkaz = Rozkaz.Replace("=0xF6", "ö");
            Rozkaz = Rozkaz.Replace("=0xF7", "÷");
            Rozkaz = Rozkaz.Replace("=0xF8", "ø");
            Rozkaz = Rozkaz.Replace("=0xF9", "ù");
            Rozkaz = Rozkaz.Replace("=0xFA", "ú");
            Rozkaz = Rozkaz.Replace("=0xFB", "û");
            Rozkaz = Rozkaz.Replace("=0xFC", "ü");
            Rozkaz = Rozkaz.Replace("=0xFD", "ý");
            Rozkaz = Rozkaz.Replace("=0xFE", "þ");
            Rozkaz = Rozkaz.Replace("=0xFF", "ÿ");

            // Polish letters are replaced last, so this step also catches letters produced by the
            // escapes above. Each of the 18 letters becomes one char from the table for the
            // selected code page, and Latin-1 encoding later sends that char as a single byte.
            if (_strona_kodowa == "CP852")
            {
                Rozkaz = Rozkaz.Replace("ą", "¥");
                Rozkaz = Rozkaz.Replace("ć", "\x86");
                Rozkaz = Rozkaz.Replace("ę", "©");
                Rozkaz = Rozkaz.Replace("ł", "\x88");
                Rozkaz = Rozkaz.Replace("ń", "ä");
                Rozkaz = Rozkaz.Replace("ó", "¢");
                Rozkaz = Rozkaz.Replace("ś", "\x98");
                Rozkaz = Rozkaz.Replace("ż", "¾");
                Rozkaz = Rozkaz.Replace("ź", "«");
                Rozkaz = Rozkaz.Replace("Ą", "¤");
                Rozkaz = Rozkaz.Replace("Ć", "\x8F");
                Rozkaz = Rozkaz.Replace("Ę", "¨");
                Rozkaz = Rozkaz.Replace("Ł", "\x9D");
                Rozkaz = Rozkaz.Replace("Ń", "ã");
                Rozkaz = Rozkaz.Replace("Ó", "à");
                Rozkaz = Rozkaz.Replace("Ś", "\x97");
                Rozkaz = Rozkaz.Replace("Ż", "½");
                Rozkaz = Rozkaz.Replace("Ź", "\x8D");

            }


            // The same 18 letters, using the MAZOVIA table.
            if (_strona_kodowa == "MAZOVIA")
            {
                Rozkaz = Rozkaz.Replace("ą", "\x86");
                Rozkaz = Rozkaz.Replace("ć", "\x8D");
                Rozkaz = Rozkaz.Replace("ę", "\x91");
                Rozkaz = Rozkaz.Replace("ł", "\x92");
                Rozkaz = Rozkaz.Replace("ń", "¤");
                Rozkaz = Rozkaz.Replace("ó", "¢");
                Rozkaz = Rozkaz.Replace("ś", "\x9E");
                Rozkaz = Rozkaz.Replace("ż", "§");
                Rozkaz = Rozkaz.Replace("ź", "¦");
                Rozkaz = Rozkaz.Replace("Ą", "\x8F");
                Rozkaz = Rozkaz.Replace("Ć", "\x95");
                Rozkaz = Rozkaz.Replace("Ę", "\x90");
                Rozkaz = Rozkaz.Replace("Ł", "\x9C");
                Rozkaz = Rozkaz.Replace("Ń", "¥");
                Rozkaz = Rozkaz.Replace("Ó", "£");
                Rozkaz = Rozkaz.Replace("Ś", "\x98");
                Rozkaz = Rozkaz.Replace("Ż", "¡");
                Rozkaz = Rozkaz.Replace("Ź", "\xA0");

            }

            // The same 18 letters, using the 8859-2 table; here ó and Ó map to themselves.
            if (_strona_kodowa == "8859-2")
            {
                Rozkaz = Rozkaz.Replace("ą", "±");
                Rozkaz = Rozkaz.Replace("ć", "æ");
                Rozkaz = Rozkaz.Replace("ę", "ê");
                Rozkaz = Rozkaz.Replace("ł", "³");
                Rozkaz = Rozkaz.Replace("ń", "ñ");
                Rozkaz = Rozkaz.Replace("ó", "ó");
                Rozkaz = Rozkaz.Replace("ś", "¶");
                Rozkaz = Rozkaz.Replace("ż", "¿");
                Rozkaz = Rozkaz.Replace("ź", "¼");
                Rozkaz = Rozkaz.Replace("Ą", "¡");
                Rozkaz = Rozkaz.Replace("Ć", "Æ");
                Rozkaz = Rozkaz.Replace("Ę", "Ê");
                Rozkaz = Rozkaz.Replace("Ł", "£");
                Rozkaz = Rozkaz.Replace("Ń", "Ñ");
                Rozkaz = Rozkaz.Replace("Ó", "Ó");
                Rozkaz = Rozkaz.Replace("Ś", "¦");
                Rozkaz = Rozkaz.Replace("Ż", "¯");
                Rozkaz = Rozkaz.Replace("Ź", "¬");
            }
            return Rozkaz;
        }

        /// <summary>
        /// Renders raw reply bytes as readable text for display. Bytes decode one-to-one through
        /// Latin-1, bytes 0x80–0x83, ESC and 0 are shown by their token names, and LF becomes CRLF.
        /// Example: the bytes 1B 72 become ' ESC r'.
        /// </summary>
        private string DF_Odpowiedz_Tlumacz(byte[] dane)
        {
            string str;
            str = System.Text.Encoding.GetEncoding(28591).GetString(dane);


            str = str.Replace("\x81", " MFB1 ");
            str = str.Replace("\x82", " MFB2 ");
            str = str.Replace("\x1B", " ESC ");
            str = str.Replace("\x80", " MFB ");
            str = str.Replace("\x83", " MFE ");
            str = str.Replace("\x00", " SEP ");
            str = str.Replace("\x0A", "\x0D\x0A");
            str = str.Replace("'", "");
            str = str.Replace(" ", " ");
            str = str.Replace("\x00", " NUL ");

            return str;
        }

        /// <summary>
        /// Network counterpart of RS_ReadExact: it loops until count bytes are in buffer, because
        /// NetworkStream.Read may return fewer. A return of 0 means the peer closed the connection;
        /// that ends the loop and raises EndOfStreamException. Timeouts from the socket's
        /// ReceiveTimeout surface as IOException.
        /// </summary>
        private void ReadExact(NetworkStream stream, byte[] buffer, int offset, int count)
        {
            int read;
            while (count > 0 && (read = stream.Read(buffer, offset, count)) > 0)
            {
                count -= read;
                offset += read;
            }

            if (count != 0)
                throw new EndOfStreamException();
        }

        /// <summary>
        /// Writes raw bytes to the TCP stream and reports 'OK' or an error text instead of
        /// throwing.
        /// </summary>
        private string TCP_Write(byte[] buffer, int offset, int size)
        {
            try
            {
                stm.Write(buffer, offset, size);
                return "OK";
            }
            catch (Exception)
            {
                return "BRAK KOMUNIKACJU Z DF !!";
            }
        }

        /// <summary>
        /// TCP counterpart of RS_Read. With ReceiveTimeout at 2000 ms, a silent printer makes
        /// ReadExact throw an IOException wrapping a SocketException with TimedOut. In that case
        /// the method probes with the long status query and keeps waiting while the printer
        /// answers, counting each wait. Any other IOException, including EndOfStreamException when
        /// the peer closes, is rethrown to the caller's catch.
        /// </summary>
        private string TCP_Read(byte[] buffer, int offset, int size)
        {            
            string wynik_operacji = "";
            bool drukarka_obecna = true;
            bool kontynuuj = false;

            do
            {
            
                try
                {
                    ReadExact(stm, buffer, offset, size);
                    wynik_operacji = "OK";
                    kontynuuj = true;
                }
                catch (IOException ex)
                {
                    SocketException socketException = ex.InnerException as SocketException;

                    // Only a socket timeout leads to the presence probe; any other socket or
                    // stream failure ends the read at once.
                    if (socketException != null && socketException.SocketErrorCode == SocketError.TimedOut)
                    {
                        drukarka_obecna = DF_KONTROLA_OBECNOSCI("TCP");
                        
                        if (drukarka_obecna == true)
                        {
                            kontynuuj = false;
                            oczekiwanie_liczba++;
                        }
                        else
                        {
                            kontynuuj = true;
                            wynik_operacji = "BRAK KOMUNIKACJI Z DRUKARKĄ !";
                        }
                    }
                    else
                    {
                        kontynuuj = true;                            
                        wynik_operacji = "ERROR" + ex;
                        throw ex;
                    }
                }
            } while (kontynuuj==false);

            return wynik_operacji;
        }

        /// <summary>
        /// Serial byte-array write with the same 'OK' or error-text result as TCP_Write. Only
        /// IOException is converted; other exceptions, such as writing to a closed port, reach the
        /// caller.
        /// </summary>
        private string _RS_Write(byte[] buffer, int offset, int size)
        {
            try
            {
                ComPort.Write(buffer, offset, size);
                return "OK";
            }
            catch (IOException)
            {
                return "BRAK KOMUNIKACJU Z DF !!";
            }            
        }

        /// <summary>
        /// Wraps RS_Read and returns 'OK' whenever RS_Read returns without throwing; RS_Read's own
        /// result text is not examined. A TimeoutException that does escape is shown in a message
        /// box, and the result then stays empty.
        /// </summary>
        private string _RS_Read(byte[] buffer, int offset, int size)
        {
            string wynik_operacji = "";
            bool kontynuuj = false;

            do
            {
                
                try
                {
                    RS_Read(buffer, offset, size);
                    wynik_operacji = "OK";
                    kontynuuj = true;
                }
                catch (TimeoutException) // TimeOut
                {                    
                    MessageBox.Show("ERROR - TimeOut");
                    kontynuuj = true;
                }
            } while (kontynuuj == false);

            return wynik_operacji;
        }

       


        /// <summary>
        /// Opens the link named by Interfejs ('TCP', 'RS' or 'RDP') to Interfejs_Nazwa and records
        /// both for the later send methods. If the link is already open, the call goes through
        /// DF_Reconnect, which closes it and calls back here. That second call finds the link
        /// closed and opens it fresh, so the recursion stops after one level. Any other Interfejs
        /// value returns false.
        /// </summary>
        public bool DF_Connect(string Interfejs, string Interfejs_Nazwa)
        {
            bool _connect = false;
            int port_otwarty=0;
           
           
            if (Interfejs == "TCP")
            {
                if (!DF_Socket.Connected)
                {
                    try
                    {
                        _interface = Interfejs;
                        _interface_nazwa = Interfejs_Nazwa;

                        // A new TcpClient is created each time, because a closed one cannot be
                        // reconnected. The 2000 ms receive timeout drives the probe-and-retry
                        // logic in TCP_Read. A port text that is not a number from 0 to 65535
                        // throws inside the try and gives false.
                        DF_Socket = new TcpClient();
                        DF_Socket.ReceiveTimeout = 2000;
                        DF_Socket.Connect(Interfejs_Nazwa, Convert.ToUInt16(_TCP_port));
                        stm = DF_Socket.GetStream();
                        _connect = true;
                    }
                    catch (Exception)
                    {
                        _connect = false;
                        return false;
                    }
                }
                else
                    _connect = DF_Reconnect(Interfejs, Interfejs_Nazwa);
                
                
            }

            if (Interfejs == "RS")
            {
                if (!IsOpen)
                {
                    _interface = "RS";
                    _interface_nazwa = Interfejs_Nazwa;
                    // OpenPort returns 0 or 1 and shows its own message. On failure, a second
                    // message box follows here.
                    port_otwarty = OpenPort(Interfejs_Nazwa);
                    if (port_otwarty == 1)
                    {
                        MessageBox.Show("Błąd Otwarcia Portu COM:  !!" + port);
                        _connect = false;
                    }
                    else
                        _connect = true;
                }
                else
                    _connect = DF_Reconnect(Interfejs, Interfejs_Nazwa);
            }

            if (Interfejs == "RDP")
            {
                _interface = "RDP";
                // For RDP, the name argument is replaced by the slot number from RDP_Sesja, which
                // must be set before connecting.
                _interface_nazwa = RDP_Sesja.ToString();

                // _connection is replaced by whatever _DB.Connect returns. The open state is then
                // checked, and the connection is opened through DF_MySQL.
                _connection = _DB.Connect();
                if (!_DB.isConnected(_connection))
                {
                    if (_DB.OpenConnection(_connection))
                        _connect = true;
                    else
                        _connect = false;
                }
                else
                    _connect = DF_Reconnect(Interfejs, Interfejs_Nazwa);
                
            }
      
            return _connect;
        }

        /// <summary>
        /// Closes the given link. It returns true when the link ends up closed, including when it
        /// was not open, and false only when the close call throws. _interface and _interface_nazwa
        /// are left as they are.
        /// </summary>
        public bool DF_Disconnect(string Interfejs)
        {
            bool _connect = false;
            if (Interfejs == "TCP")
            {
                if (DF_Socket.Connected)
                {
                    try
                    {
                        DF_Socket.Close();
                        _connect = true;
                    }
                    catch (Exception)
                    {
                        _connect = false;
                    }
                }
                else
                    _connect = true;
            }

            if (Interfejs == "RS")
            {
                if (IsOpen)
                {
                    try
                    {
                        ClosePort();
                        _connect = true;
                    }
                    catch (Exception)
                    {
                        _connect = false;
                    }
                }
                else
                    _connect = true;
            }

            if (Interfejs == "RDP")
            {
                if (_DB.isConnected(_connection))
                {
                    try
                    {
                        _DB.CloseConnection(_connection);
                        _connect = true;
                    }
                    catch (Exception)
                    {
                        _connect = false;
                    }
                }
                else
                    _connect = true;
            }
            return _connect;
        }

        /// <summary>
        /// Closes and then reopens the given link. It returns false if either step fails, and also
        /// for an unknown Interfejs. The three branches are the same apart from the name they test.
        /// </summary>
        public bool DF_Reconnect(string Interfejs, string Interfejs_Nazwa)
        {
            bool _connect = false;

            if (Interfejs == "TCP")
            {
                if (DF_Disconnect(Interfejs))
                {
                    if (DF_Connect(Interfejs, Interfejs_Nazwa))
                    {
                        _connect = true;
                    }
                    else
                    {
                        _connect = false;
                    }
                }
            }

            if (Interfejs == "RS")
            {
                if (DF_Disconnect(Interfejs))
                {
                    if (DF_Connect(Interfejs, Interfejs_Nazwa))
                    {
                        _connect = true;
                    }
                    else
                    {
                        _connect = false;
                    }
                }
            }

            if (Interfejs == "RDP")
            {
                if (DF_Disconnect(Interfejs))
                {
                    if (DF_Connect(Interfejs, Interfejs_Nazwa))
                    {
                        _connect = true;
                    }
                    else
                    {
                        _connect = false;
                    }
                }
            }

            return _connect;
        }

        /// <summary>
        /// Reports whether the link chosen by the last DF_Connect is open, using local state only
        /// and sending no bytes. TcpClient.Connected reflects the socket's state as of its last
        /// operation, so a printer that has gone away may still read as connected. Before any
        /// connect this returns false.
        /// </summary>
        public bool DF_Connection_Status()
        {
            bool _connect = false;
            if (_interface == "TCP")
            {
                if (DF_Socket.Connected)
                {
                    _connect = true;
                }
                else
                {
                    _connect = false;
                }
            }

            if (_interface == "RS")
            {
                if (IsOpen)
                {
                    _connect = true;
                }
                else
                {
                    _connect = false;
                }
            }

            if (_interface == "RDP")
            {
                if (_DB.isConnected(_connection))
                {
                    _connect = true;
                }
                else
                {
                    _connect = false;
                }
            }

            return _connect;
        }


        /// <summary>
        /// Sends the error query on the current link. It returns the printer's error text decoded
        /// by Analizuj_Ramke_Odpowiedzi, or 'ACK', 'NAK' or an error text. On the RDP link, which
        /// has no branch here, it returns an empty string.
        /// </summary>
        public string DF_Zapytaj_o_blad(string nazwa_interfejsu)
        {
            string wynik_operacji = "";

            if(_interface == "TCP")
                wynik_operacji = TCP_Wykonaj_Rozkaz_Z_Analiza(nazwa_interfejsu, DF_ROZKAZ_ZAPYTAJ_O_BLAD);

            if(_interface == "RS")
                wynik_operacji = RS_Wykonaj_Rozkaz_Z_Analiza(nazwa_interfejsu, DF_ROZKAZ_ZAPYTAJ_O_BLAD);

            return wynik_operacji;
        }

        /// <summary>
        /// Decodes one status byte into its flags; Numer_Bajtu is the byte's position counted from
        /// 1 after the 4-byte reply header. Example: byte 0x0A as number 1 sets
        /// _otwarty_okres_sprzedazy (0x02) and _faza_rozliczania_opakowan_zwrotnych (0x08) and
        /// clears the other six flags of that group. Numbers outside 1–7 change nothing.
        /// </summary>
        private void Aktualizuj_ustawienia_statusu(byte Bajt_danych, int Numer_Bajtu)
        {
            if (Numer_Bajtu == 1)
            {
                _naglowek_zostal_wydrukowany = ((Bajt_danych & 0x01) == 0x01);
                _otwarty_okres_sprzedazy = ((Bajt_danych & 0x02) == 0x02);
                _otwarty_paragon = ((Bajt_danych & 0x04) == 0x04);
                _faza_rozliczania_opakowan_zwrotnych = ((Bajt_danych & 0x08) == 0x08);
                _paragon_podsumowany = ((Bajt_danych & 0x10) == 0x10);
                _otwarta_faktura = ((Bajt_danych & 0x20) == 0x20);
                _podsumowana_faktura = ((Bajt_danych & 0x40) == 0x40);
                _wszystki_dane_nabywcy_wydrukowane = ((Bajt_danych & 0x80) == 0x80);
            }


            if (Numer_Bajtu == 2)
            {
                _dane_sprzetowe_zapisane_w_PF = ((Bajt_danych & 0x01) == 0x01);
                _dane_producenta_zapisane_w_PF = ((Bajt_danych & 0x02) == 0x02);
                _numer_unikatowy_zapisany_w_PF = ((Bajt_danych & 0x04) == 0x04);
                _drukarka_w_trybie_fiskalnym = ((Bajt_danych & 0x08) == 0x08);
                _tabela_stawek_vat_zapisane_w_PF = ((Bajt_danych & 0x10) == 0x10);
                _PF_prawie_pelna = ((Bajt_danych & 0x40) == 0x40);
                _PF_pelna = ((Bajt_danych & 0x80) == 0x80);

            }


            if (Numer_Bajtu == 3)
            {
                _tryb_fiskalny = ((Bajt_danych & 0x01) == 0x01);
                _drukarka_jest_zajeta = ((Bajt_danych & 0x02) == 0x02);
                _blad_zegara_RTC = ((Bajt_danych & 0x04) == 0x04);
                _skazowana_pamiec_RAM = ((Bajt_danych & 0x08) == 0x08);
                _dokument_niefiskalny_w_trakcie_druku = ((Bajt_danych & 0x10) == 0x10);
                _naglowek_sklepu_jest_zdefiniowany = ((Bajt_danych & 0x20) == 0x20);
                _raport_okresowy_w_trakcie_druku = ((Bajt_danych & 0x40) == 0x40);
                _bufor_drukarki_jest_pusty = ((Bajt_danych & 0x80) == 0x80);

            }

            if (Numer_Bajtu == 4)
            {
                _PF_jest_podlaczona = ((Bajt_danych & 0x02) == 0x02);
                _zwora_serwisanta_w_pozycji_aktywnej = ((Bajt_danych & 0x04) == 0x04);
                _wyswietlacz_jest_podlaczony = ((Bajt_danych & 0x08) == 0x08);
                _wyswietlacz_alfanumeryczny = ((Bajt_danych & 0x10) == 0x10);
                _protokol_Xon_Xoff_wybrany = ((Bajt_danych & 0x20) == 0x20);
                _siec_zasilajaca_obecna = ((Bajt_danych & 0x40) == 0x40);

            }

            if (Numer_Bajtu == 5)
            {
                _sygnal_otwarcia_szuflady = ((Bajt_danych & 0x04) == 0x04);
                _drukarka_pracuje_on_line = ((Bajt_danych & 0x08) == 0x08);
                _pokrywa_drukarki_zamknieta = ((Bajt_danych & 0x20) == 0x20);
                _przycisk_wysuwu_papieru_przycisniety = ((Bajt_danych & 0x40) == 0x40);

            }

            if (Numer_Bajtu == 6)
            {
                _blad_obcinacza = ((Bajt_danych & 0x08) == 0x08);
                _blad_crc_firmware_mechanizmu_drukujacego = ((Bajt_danych & 0x20) == 0x20);

            }

            if (Numer_Bajtu == 7)
            {
                _czujnik_zblizania_sie_konca_papieru = ((Bajt_danych & 0x02) == 0x02);
                _czujnik_konca_papieru = ((Bajt_danych & 0x08) == 0x08);

            }
        }

        /// <summary>
        /// Sends the long status query on the given link and reads the 12-byte reply through
        /// ReadExact or RS_ReadExact, not through the retrying readers, because those readers call
        /// this method on timeout. On success the reply is copied to _STATUS_DF and indexes 4–11
        /// are decoded as status bytes 1–8. On any exception it returns false and the previous
        /// status stays as it was. Unknown interface names also return false.
        /// </summary>
        public bool DF_KONTROLA_OBECNOSCI(string interfejs)
        {
            string str = "";            
            bool _wynik_operacji = false;
            byte[] Buffor_statusu = new byte[12];

            str = Parsowanie(DF_ROZKAZ_ZAPYTAJ_O_STATUS_DLUGI);

            if (interfejs == "TCP")
            {
                try
                {
                    // The byte count equals str.Length because Latin-1 writes one byte per char.
                    stm.Write(System.Text.Encoding.GetEncoding(28591).GetBytes(str), 0, str.Length);

                    Array.Resize(ref Buffor_statusu, 12);

                    // All 12 bytes must arrive before any flag changes, so a short or failed reply
                    // never leaves the flags half updated.
                    ReadExact(stm, Buffor_statusu, 0, 12);

                    for (int ix = 0; ix < 12; ix++)
                    {
                        _STATUS_DF[ix] = Buffor_statusu[ix];
                        if (ix > 3)
                        {
                            // ix - 4 + 1 maps reply index 4 to status byte 1 and index 10 to byte
                            // 7. Index 11 gives 8, which Aktualizuj_ustawienia_statusu ignores.
                            Aktualizuj_ustawienia_statusu(Buffor_statusu[ix], (ix - 4 + 1));
                        }

                    }

                    _wynik_operacji = true;
                }
                catch (Exception)
                {
                    _wynik_operacji = false;
                    return _wynik_operacji;
                }
            }

            if (interfejs == "RS")
            {
                try
                {
                    // RS_Write swallows write errors, showing a message box and returning 0. A
                    // failed write therefore shows up as the following read timing out and the
                    // method returning false.
                    RS_Write(str);

                    Array.Resize(ref Buffor_statusu, 12);

                    RS_ReadExact(Buffor_statusu, 0, 12);

                    for (int ix = 0; ix < 12; ix++)
                    {
                        _STATUS_DF[ix] = Buffor_statusu[ix];
                        if (ix > 3)
                        {
                            Aktualizuj_ustawienia_statusu(Buffor_statusu[ix], (ix - 4 + 1));
                        }

                    }

                    _wynik_operacji = true;
                }
                catch (Exception)
                {
                    _wynik_operacji = false;
                    return _wynik_operacji;
                }
            }

            return _wynik_operacji;
        }

        /// <summary>
        /// Analizuje ramkę odpowiedzi drukarki w przypadku odczytu statusu pamieci fiskalnej lub komunikatu o błędzie
        /// </summary>
        /// <param name="dane">Tablica składająca z ramki odpowiedzi DF</param>
        /// <param name="ROZKAZ">Rodzaj rozkazu/zapytania do drukarki - wykorzystywane jest to do odczytania odpowiedniego i poprawnego typu odpowiedzi</param>
        private string Analizuj_Ramke_Odpowiedzi(byte[] dane, string ROZKAZ)
        {
            int dlugosc_ramki_danych = 0;
            string wynik = "";

            // A data frame is ESC, 'r', a big-endian 16-bit length, then that many bytes. Example:
            // header bytes 1B 72 00 05 give a length of 0*256+5 = 5. A length below 2 gives 'ERR'.
            // A buffer not starting with ESC 'r', or a command not matched below, gives an empty
            // string.
            if (dane[0] == ESC && dane[1] == Convert.ToByte('r'))
            {
                dlugosc_ramki_danych = (dane[2] * 256) + dane[3];
                if (dlugosc_ramki_danych >= 2)
                {
                    // For STATUS_MF, the first two data bytes form a 16-bit value with dane[4] as
                    // the high byte, and only bit 0x0008 is tested, giving 'SET' or 'UNSET'. The
                    // length check above guarantees both bytes exist, because the callers sized
                    // the buffer to length + 4.
                    if (ROZKAZ == DF_ROZKAZ_ZAPYTAJ_STATUS_MF)
                    {
                        UInt16 status = Convert.ToUInt16((dane[4]*256 + dane[5]));
                        if ((status & (0x0008)) == 0x0008)
                        {
                            wynik = "SET";
                        }
                        else
                            wynik = "UNSET";
                    }

                    // For the error query, the whole frame is decoded as Latin-1, the 4 header
                    // chars are removed, and the remaining bytes are re-read as IBM 852 text.
                    if (ROZKAZ == DF_ROZKAZ_ZAPYTAJ_O_BLAD)
                    {
                        wynik = System.Text.Encoding.GetEncoding(28591).GetString(dane);
                        wynik = wynik.Remove(0, 4);
                        wynik = System.Text.Encoding.GetEncoding("ibm852").GetString(System.Text.Encoding.GetEncoding(28591).GetBytes(wynik));
                    }

                    // For mechanism status, bit 0x10 of the first data byte clear means 'ON-LINE'
                    // and set means 'OFF-LINE'. The match is against the private field's current
                    // text.
                    if (ROZKAZ == DF_ROZKAZ_ZAPYTAJ_O_STATUS_MECHANIZMU)
                    {
                        if ((dane[4] & (0x010)) == 0x0)
                        {
                            wynik = "ON-LINE";
                        }
                        else
                            wynik = "OFF-LINE";
                    }
                }
                else
                    wynik = "ERR";
            }
            return wynik;
        }

        /// <summary>
        /// Wykonuje rozkaz wysyłany do drukarki fiskalnej
        /// </summary>
        /// <param name="Rozkaz">Rozkaz do wykonania</param>
        private string TCP_Wykonaj_Rozkaz_Z_Potwierdzeniem(string Adres_IP, string Rozkaz)
        {
            // Sends one command over TCP and classifies the first reply byte. The result is 'ACK',
            // 'NAK', 'ODCZYT' after a full ESC 'r' frame has been read into Buffor, 'UNKOWN' plus
            // the byte value for any other byte, or the text of a failed write or read. If the
            // three bytes after ESC arrive but the second is not 'r', the result stays 'OK' and no
            // frame is read.
            string wynik_operacji=null;
            bool _wynik_operacji = false;
            int dlugosc_ramki_danych;
            string str;
            str = Parsowanie(Rozkaz);


            try
            {
                if ((wynik_operacji = this.TCP_Write(System.Text.Encoding.GetEncoding(28591).GetBytes(str), 0, str.Length))
                        == "OK")
                {
                    // Buffor is cut to 4 bytes so that the first byte and the three-byte header
                    // fit before the frame length is known.
                    Array.Resize(ref Buffor, 4);

                    if ((wynik_operacji = this.TCP_Read(Buffor, 0, 1)) == "OK") // ACK / NAK / ESC
                    {
                        _wynik_operacji = true;
                    }
                    else
                    {
                        _wynik_operacji = false;
                    }


                }
                else
                {
                    _wynik_operacji = false;
                }

                if (_wynik_operacji)
                {

                    if (Buffor[0] == NAK)
                    {
                        wynik_operacji = "NAK";
                    }
                    else
                        if (Buffor[0] == ACK)
                        {
                            wynik_operacji = "ACK";
                        }
                        else
                            if (Buffor[0] == ESC)
                            {
                                // After ESC, three header bytes are read in at offset 1: the 'r'
                                // marker and the two length bytes.
                                if ((wynik_operacji = this.TCP_Read(Buffor, 1, 3)) == "OK")
                                {
                                    if (Buffor[1] == 0x72)
                                    {
                                        // Example: the header 1B 72 00 0C means 12 data bytes, so
                                        // Buffor becomes 16 long. Array.Resize keeps the 4 header
                                        // bytes already read, and the data is read in at offset 4.
                                        dlugosc_ramki_danych = (Buffor[2] * 256) + Buffor[3];
                                        Array.Resize(ref Buffor, dlugosc_ramki_danych + 4);

                                        if ((wynik_operacji = this.TCP_Read(Buffor, 4, dlugosc_ramki_danych)) == "OK")
                                        {
                                            ilosc_danych_odebranych = Buffor.Length;
                                            wynik_operacji = "ODCZYT";
                                        }
                                        else
                                        {
                                            wynik_operacji = "BŁAD ODCZYTU Z DF";
                                        }
                                    }
                                }
                            }
                    else
                    {
                        wynik_operacji = "UNKOWN"+Buffor[0];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception closes DF_Socket, so the link needs DF_Connect or DF_Reconnect
                // before further TCP commands.
                DF_Error = ex.ToString();
                wynik_operacji = DF_Error;
                DF_Socket.Close();
            }

            return wynik_operacji;
        }

        /// <summary>
        /// Runs the same exchange as TCP_Wykonaj_Rozkaz_Z_Potwierdzeniem, but passes a received
        /// frame with the command text to Analizuj_Ramke_Odpowiedzi. The command must be one of the
        /// known query strings for that result to be anything but empty. A failed header read gives
        /// 'BŁĄD ODCZYTU Z DF !'.
        /// </summary>
        private string TCP_Wykonaj_Rozkaz_Z_Analiza(string Adres_IP, string Rozkaz)
        {
            string wynik_operacji = null;
            bool _wynik_operacji = false;
            int dlugosc_ramki_danych;
            string str;
            str = Parsowanie(Rozkaz);

            try
            {
                if ((wynik_operacji = this.TCP_Write(System.Text.Encoding.GetEncoding(28591).GetBytes(str), 0, str.Length))
                        == "OK")
                {
                    Array.Resize(ref Buffor, 4);

                    if ((wynik_operacji = this.TCP_Read(Buffor, 0, 1)) == "OK") // ACK / NAK / ESC
                    {
                        _wynik_operacji = true;
                    }
                    else
                    {
                        _wynik_operacji = false;
                    }
                }
                else
                {
                    _wynik_operacji = false;
                }
                if (_wynik_operacji)
                {

                    if (Buffor[0] == NAK)
                    {
                        wynik_operacji = "NAK";
                    }
                    else
                        if (Buffor[0] == ACK)
                        {
                            wynik_operacji = "ACK";
                        }
                        else
                            if (Buffor[0] == ESC)
                            {
                                if ((wynik_operacji = this.TCP_Read(Buffor, 1, 3)) == "OK")
                                {
                                    if (Buffor[1] == 0x72)
                                    {
                                        dlugosc_ramki_danych = (Buffor[2] * 256) + Buffor[3];
                                        Array.Resize(ref Buffor, dlugosc_ramki_danych + 4);

                                        if ((wynik_operacji = this.TCP_Read(Buffor, 4, dlugosc_ramki_danych)) == "OK")
                                        {
                                            ilosc_danych_odebranych = Buffor.Length;
                                            wynik_operacji = Analizuj_Ramke_Odpowiedzi(Buffor, Rozkaz);
                                        }
                                        else
                                        {
                                            wynik_operacji = "BŁAD ODCZYTU Z DF";
                                        }
                                    }
                                }
                                else
                                {
                                    wynik_operacji = "BŁĄD ODCZYTU Z DF !";
                                }
                            }
                    else
                    {
                        wynik_operacji = "UNKOWN :" + Buffor[0];
                    }
                }
            }
            catch (Exception ex)
            {
                DF_Error = ex.ToString();
                wynik_operacji = DF_Error;
                DF_Socket.Close();
            }

            return wynik_operacji;
        }

        /// <summary>
        /// Serial version of the acknowledged command. It writes with _RS_Write and reads through
        /// RS_Read, so timeouts are probed and retried there. Any exception is stored in DF_Error
        /// and returned, and it closes the port.
        /// </summary>
        private string RS_Wykonaj_Rozkaz_Z_Potwierdzeniem(string Com_nazwa, string Rozkaz)
        {
            string wynik_operacji = null;
            bool _wynik_operacji = false;
            int dlugosc_ramki_danych;
            string str;
            str = Parsowanie(Rozkaz);
            
            try
            {
                if ((wynik_operacji = this._RS_Write(System.Text.Encoding.GetEncoding(28591).GetBytes(str), 0, str.Length))
                        == "OK")
                {
                    Array.Resize(ref Buffor, 4);

                    if ((wynik_operacji = this.RS_Read(Buffor, 0, 1)) == "OK") // ACK / NAK / ESC
                    {
                        _wynik_operacji = true;
                    }
                    else
                    {
                        _wynik_operacji = false;
                    }


                }
                else
                {
                    _wynik_operacji = false;
                }

                if (_wynik_operacji)
                {

                    if (Buffor[0] == NAK)
                    {
                        wynik_operacji = "NAK";
                    }
                    else
                        if (Buffor[0] == ACK)
                        {
                            wynik_operacji = "ACK";
                        }
                        else
                            if (Buffor[0] == ESC)
                            {
                                if ((wynik_operacji = this.RS_Read(Buffor, 1, 3)) == "OK")
                                {
                                    if (Buffor[1] == 0x72)
                                    {
                                        dlugosc_ramki_danych = (Buffor[2] * 256) + Buffor[3];
                                        Array.Resize(ref Buffor, dlugosc_ramki_danych + 4);

                                        if ((wynik_operacji = this.RS_Read(Buffor, 4, dlugosc_ramki_danych)) == "OK")
                                        {
                                            ilosc_danych_odebranych = Buffor.Length;
                                            wynik_operacji = "ODCZYT";
                                        }
                                        else
                                        {
                                            wynik_operacji = "BŁAD ODCZYTU Z DF";
                                        }
                                    }
                                }
                            }
                            else
                            {
                                wynik_operacji = "UNKOWN" + Buffor[0];
                            }
                }
            }
            catch (Exception ex)
            {
                DF_Error = ex.ToString();
                wynik_operacji = DF_Error;
                ClosePort();
            }

            return wynik_operacji;
        }

        /// <summary>
        /// Serial version of TCP_Wykonaj_Rozkaz_Z_Analiza. It gives the same results and also
        /// closes the port on an exception.
        /// </summary>
        private string RS_Wykonaj_Rozkaz_Z_Analiza(string Com_nazwa, string Rozkaz)
        {
            string wynik_operacji = null;
            bool _wynik_operacji = false;
            int dlugosc_ramki_danych;
            string str;
            str = Parsowanie(Rozkaz);

            try
            {
                if ((wynik_operacji = _RS_Write(System.Text.Encoding.GetEncoding(28591).GetBytes(str), 0, str.Length))
                        == "OK")
                {
                    Array.Resize(ref Buffor, 4);

                    if ((wynik_operacji = RS_Read(Buffor, 0, 1)) == "OK") // ACK / NAK / ESC
                    {
                        _wynik_operacji = true;
                    }
                    else
                    {
                        _wynik_operacji = false;
                    }
                }
                else
                {
                    _wynik_operacji = false;
                }
                if (_wynik_operacji)
                {

                    if (Buffor[0] == NAK)
                    {
                        wynik_operacji = "NAK";
                    }
                    else
                        if (Buffor[0] == ACK)
                        {
                            wynik_operacji = "ACK";
                        }
                        else
                            if (Buffor[0] == ESC)
                            {
                                if ((wynik_operacji = this.RS_Read(Buffor, 1, 3)) == "OK")
                                {
                                    if (Buffor[1] == 0x72)
                                    {
                                        dlugosc_ramki_danych = (Buffor[2] * 256) + Buffor[3];
                                        Array.Resize(ref Buffor, dlugosc_ramki_danych + 4);

                                        if ((wynik_operacji = this.RS_Read(Buffor, 4, dlugosc_ramki_danych)) == "OK")
                                        {
                                            ilosc_danych_odebranych = Buffor.Length;
                                            wynik_operacji = Analizuj_Ramke_Odpowiedzi(Buffor, Rozkaz);
                                        }
                                        else
                                        {
                                            wynik_operacji = "BŁAD ODCZYTU Z DF";
                                        }
                                    }
                                }
                                else
                                {
                                    wynik_operacji = "BŁĄD ODCZYTU Z DF !";
                                }
                            }
                            else
                            {
                                wynik_operacji = "UNKOWN :" + Buffor[0];
                            }
                }
            }
            catch (Exception ex)
            {
                DF_Error = ex.ToString();
                wynik_operacji = DF_Error;
                ClosePort();
            }

            return wynik_operacji;
        }

        /// <summary>
        /// Sends a command through the database slot table instead of a direct link. The command
        /// text is written unparsed into the slot's IN field, OUT is cleared, the state is set to
        /// 'IN', and the state is then polled every 200 ms until it reads 'OUT'. At most 50 polls
        /// gives about 50 × 200 ms = 10 s.
        /// </summary>
        private string RDP_Wykonaj_Rozkaz_Z_Potwierdzeniem(int Slot, string ROZKAZ)
        {
            int Timeout=0;
            string wynik_operacji = "";

            _DB.SetIN(_connection, Slot, ROZKAZ);
            _DB.SetOUT(_connection, Slot,"");
            // The state is set last, so a reader of the slot sees 'IN' only once the command and
            // the empty OUT are already in place.
            _DB.SetState(_connection, Slot, "IN");

            Timeout=0;                        

            do
            {
                Thread.Sleep(200);                
                Timeout++;
            } while(_DB.GetState(_connection, Slot) != "OUT" && Timeout < 50);


            // On timeout the slot is cleared and marked 'ERROR'. Otherwise OUT is returned, and
            // the slot is cleared and marked 'WOLNY'.
            if (Timeout>=50) 
            {
                wynik_operacji = "ERROR: TIMEOUT";
                
                _DB.SetIN(_connection, Slot, "");
                _DB.SetOUT(_connection, Slot, "");
                _DB.SetState(_connection, Slot, "ERROR");
            }
            else
            {
                wynik_operacji = _DB.GetOUT(_connection, Slot);

                _DB.SetIN(_connection, Slot, "");
                _DB.SetOUT(_connection, Slot, "");
                _DB.SetState(_connection, Slot, "WOLNY");
            }                        

            return wynik_operacji;
        }

        private string RDP_Wykonaj_Rozkaz_Z_Analiza(int Slot, string ROZKAZ)
        {
            string wynik_operacji = "";

            return wynik_operacji;
        }

        


        /// <summary>
        /// Refreshes status with the long status query and returns 'ON-LINE' or 'OFF-LINE' from the
        /// on-line bit of status byte 5. It updates the flag fields as a side effect. It returns an
        /// empty string if the printer does not answer or Interfejs is neither 'TCP' nor 'RS'.
        /// </summary>
        public string Status_Drukarki(string Interfejs, string Interfejs_Nazwa)
        {
            string wynik_operacji="";

            if (Interfejs == "TCP")
            {
                if (DF_KONTROLA_OBECNOSCI(Interfejs))
                {
                    if (!_drukarka_pracuje_on_line)
                        wynik_operacji = "OFF-LINE";
                    else
                        wynik_operacji = "ON-LINE";
                }
            }

            if (Interfejs == "RS")
            {
                if (DF_KONTROLA_OBECNOSCI(Interfejs))
                {
                    if (!_drukarka_pracuje_on_line)
                        wynik_operacji = "OFF-LINE";
                    else
                        wynik_operacji = "ON-LINE";
                }
            }

            return wynik_operacji;
        }

        /// <summary>
        /// TCP only: if the printer is on-line, sends the STATUS_MF query and returns 'SET' or
        /// 'UNSET' from bit 0x0008 of its reply. Otherwise it returns 'OFF-LINE', which also covers
        /// a printer that did not answer the status query. Other interfaces get an empty string.
        /// </summary>
        public string Status_Zworki(string Interfejs, string Interfejs_Nazwa)
        {
            string wynik_operacji = "";

            if (Interfejs == "TCP")
            {
                if (Status_Drukarki("TCP", Interfejs_Nazwa) == "ON-LINE")
                    wynik_operacji = TCP_Wykonaj_Rozkaz_Z_Analiza(Interfejs_Nazwa, DF_ROZKAZ_ZAPYTAJ_STATUS_MF);
                else
                    wynik_operacji = "OFF-LINE";
            }

            return wynik_operacji;
        }


        /// <summary>
        /// Main entry for sending a command on the link chosen by DF_Connect. For TCP and RS it
        /// first refreshes status. On-line with an open link sends the command, on-line with a
        /// closed link gives 'DISCONNECTED', and off-line still sends if the mains flag is set. If
        /// the status query failed, the flags keep their previous values, so that last check uses
        /// older data.
        /// </summary>
        public string DF_Wyslij_Rozkaz_Z_Potwierdzeniem(string Rozkaz)
        {
            string wynik_operacji="";
            // The counter is reset for each command, so DF_Liczba_Read_Time_Out reports only this
            // command's waits.
            oczekiwanie_liczba = 0;

            if (_interface == "TCP")
            {
                if (Status_Drukarki(_interface, _interface_nazwa) == "ON-LINE")
                {
                    if (DF_Socket.Connected)
                        wynik_operacji = TCP_Wykonaj_Rozkaz_Z_Potwierdzeniem(_interface_nazwa, Rozkaz);
                    else
                        wynik_operacji = "DISCONNECTED";
                }
                else
                {
                    if (DF_STATUS_siec_zasilajaca_obecna)
                        wynik_operacji = TCP_Wykonaj_Rozkaz_Z_Potwierdzeniem(_interface_nazwa, Rozkaz);
                    else
                        wynik_operacji = "OFF-LINE";
                }
            }

            if (_interface == "RS")
            {
                if (Status_Drukarki(_interface, _interface_nazwa) == "ON-LINE")
                {
                    if (IsOpen)
                        wynik_operacji = RS_Wykonaj_Rozkaz_Z_Potwierdzeniem(_interface_nazwa, Rozkaz);
                    else
                        wynik_operacji = "DISCONNECTED";
                }
                else
                {
                    if (DF_STATUS_siec_zasilajaca_obecna)
                        wynik_operacji = RS_Wykonaj_Rozkaz_Z_Potwierdzeniem(_interface_nazwa, Rozkaz);
                    else
                        wynik_operacji = "OFF-LINE";
                }
            }

            if (_interface == "RDP")
            {
                if (_DB.isConnected(_connection))
                {
                    wynik_operacji = RDP_Wykonaj_Rozkaz_Z_Potwierdzeniem(_nr_Sesji, Rozkaz);                    
                    // The slot table answers in hex text. '06' and '15' match the ACK and NAK
                    // constants and are renamed to the words the other links return; any other
                    // reply passes through unchanged.
                    if (wynik_operacji == "06")
                        wynik_operacji = "ACK";
                    if (wynik_operacji == "15")
                        wynik_operacji = "NAK";
                }
                else
                    wynik_operacji = "DISCONNECTED";
            }
            return wynik_operacji;
        }


        /// <summary>
        /// Parses and writes a command without checking status or reading a reply, and the write
        /// result is discarded. On RDP, or before a connect, nothing is sent. Any bytes the printer
        /// sends back stay on the link and are taken by whatever reads next.
        /// </summary>
        public void RAW_Wyslij(string Rozkaz)
        {
            Rozkaz = Parsowanie(Rozkaz);

            if (_interface == "TCP")
            {
                // The byte count equals Rozkaz.Length because Latin-1 gives one byte per char.
                TCP_Write(System.Text.Encoding.GetEncoding(28591).GetBytes(Rozkaz), 0, Rozkaz.Length);
            }
            if (_interface == "RS")
            {
                _RS_Write(System.Text.Encoding.GetEncoding(28591).GetBytes(Rozkaz), 0, Rozkaz.Length);
            }

        }

    }



}
