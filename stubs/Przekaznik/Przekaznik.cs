// ZAŚLEPKA: stoi w miejscu programu po stronie drukarki w sesji pulpitu zdalnego (interfejs RDP).
// Odpytuje wiersz swojego slotu w tabeli communication; gdy STATE = "IN", wysyła DF_IN do drukarki
// przez bibliotekę DF_PROTOCOL po TCP, zapisuje odpowiedź w DF_OUT ("06" dla ACK, "15" dla NAK,
// inaczej tekst wyniku) i ustawia STATE = "OUT".
// Użycie: Przekaznik <slot> <adres drukarki> <port TCP drukarki>
using System;
using System.Threading;
using MySql.Data.MySqlClient;

namespace DF_PROTOCOL
{
    class Przekaznik
    {
        static void Main(string[] args)
        {
            int slot = Convert.ToInt32(args[0]);
            DF_MySQL baza = new DF_MySQL();
            MySqlConnection polaczenie = baza.Connect();
            baza.OpenConnection(polaczenie);
            Console.WriteLine("Przekaźnik slotu " + slot + " do drukarki " + args[1] + ":" + args[2]);

            while (true)
            {
                if (baza.GetState(polaczenie, slot) == "IN")
                {
                    string rozkaz = baza.GetIN(polaczenie, slot);
                    DF_PROTOCOL drukarka = new DF_PROTOCOL();
                    drukarka.TCP_port = args[2];
                    string wynik = "OFF-LINE";
                    if (drukarka.DF_Connect("TCP", args[1]))
                    {
                        wynik = drukarka.DF_Wyslij_Rozkaz_Z_Potwierdzeniem(rozkaz);
                        drukarka.DF_Disconnect("TCP");
                    }
                    if (wynik == "ACK")
                        wynik = "06";
                    if (wynik == "NAK")
                        wynik = "15";
                    Console.WriteLine(rozkaz + " -> " + wynik);
                    baza.SetOUT(polaczenie, slot, wynik);
                    baza.SetState(polaczenie, slot, "OUT");
                }
                Thread.Sleep(100);
            }
        }
    }
}
