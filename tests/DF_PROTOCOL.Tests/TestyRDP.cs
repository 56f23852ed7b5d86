/*
 * Exercises the RDP transport, where the library and the relay in stubs/Przekaznik exchange
 * commands only through a slot's row in the communication table; each test also reads that row's
 * STATE to see what the library left there.
 */
using MySql.Data.MySqlClient;
using Xunit;

namespace DF_PROTOCOL.Tests
{
    // Interfejs RDP: tabela communication w MariaDB, slot 1 obsługiwany przez zaślepkę przekaźnika
    // (stubs/start.sh) połączoną z zaślepką drukarki, slot 2 nieobsługiwany
    public class TestyRDP
    {
        /// <summary>
        /// Uses its own database connection, closed before returning, so reading STATE does not
        /// touch the connection the library holds.
        /// </summary>
        static string Stan_slotu(int slot)
        {
            DF_MySQL baza = new DF_MySQL();
            MySqlConnection polaczenie = baza.Connect();
            Assert.True(baza.OpenConnection(polaczenie));
            string stan = baza.GetState(polaczenie, slot);
            baza.CloseConnection(polaczenie);
            return stan;
        }

        static DF_PROTOCOL Polacz(int slot)
        {
            DF_PROTOCOL df = new DF_PROTOCOL();
            df.RDP_Sesja = slot;
            Assert.True(df.DF_Connect("RDP", slot.ToString()));
            Assert.True(df.DF_Connection_Status());
            return df;
        }

        [Fact]
        public void Rozkazy_przez_obslugiwany_slot()
        {
            DF_PROTOCOL df = Polacz(1);
            Assert.Equal("ACK", df.DF_Wyslij_Rozkaz_Z_Potwierdzeniem("ESC MFB p"));
            Assert.Equal("NAK", df.DF_Wyslij_Rozkaz_Z_Potwierdzeniem("p"));
            // The relay leaves STATE at OUT after writing DF_OUT; WOLNY shows the library has read
            // the answer and released the slot.
            Assert.Equal("WOLNY", Stan_slotu(1));
            Assert.True(df.DF_Disconnect("RDP"));
            Assert.False(df.DF_Connection_Status());
        }

        [Fact]
        public void Slot_bez_przekaznika_konczy_sie_przekroczeniem_czasu()
        {
            DF_PROTOCOL df = Polacz(2);
            // With no relay on slot 2 the row is never answered, so the library gives up and
            // leaves STATE at ERROR, as the next line checks.
            Assert.Equal("ERROR: TIMEOUT", df.DF_Wyslij_Rozkaz_Z_Potwierdzeniem("ESC MFB p"));
            Assert.Equal("ERROR", Stan_slotu(2));
            df.DF_Disconnect("RDP");
        }
    }
}
