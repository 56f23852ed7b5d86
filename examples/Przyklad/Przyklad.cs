// Przykład użycia biblioteki DF_PROTOCOL:
// Przyklad <TCP|RS|RDP> <adres | port | slot> [port TCP] [rozkazy...]
using System;

namespace Przyklad
{
    class Przyklad
    {
        static void Main(string[] args)
        {
            string interfejs = args[0];
            // Arguments 0 and 1 hold the interface and the address, port or slot, so commands
            // normally start at index 2.
            int pierwszy_rozkaz = 2;
            DF_PROTOCOL.DF_PROTOCOL drukarka = new DF_PROTOCOL.DF_PROTOCOL();

            if (interfejs == "RS")
            {
                drukarka.LoadFromConfigFile();
                Console.WriteLine("Porty: " + string.Join(", ", drukarka.ListaPortow));
            }
            if (interfejs == "TCP")
            {
                drukarka.TCP_port = args[2];
                // TCP takes the port from args[2], which shifts the commands to index 3; for
                // example, "TCP addr 9100 A B" sends A and B.
                pierwszy_rozkaz = 3;
            }
            if (interfejs == "RDP")
                drukarka.RDP_Sesja = Convert.ToInt32(args[1]);

            bool polaczono = drukarka.DF_Connect(interfejs, args[1]);
            Console.WriteLine("Połączenie " + interfejs + " " + args[1] + ": " + polaczono);
            // A failed connection ends the program before any command is sent.
            if (!polaczono)
                return;

            // RDP skips the status queries and the final error query.
            if (interfejs != "RDP")
            {
                Console.WriteLine("Status drukarki: " + drukarka.Status_Drukarki(interfejs, args[1]));
                Console.WriteLine("Status DF: " + BitConverter.ToString(drukarka.DF_Status));
            }
            if (interfejs == "TCP")
                Console.WriteLine("Zwora serwisowa: " + drukarka.Status_Zworki(interfejs, args[1]));

            for (int i = pierwszy_rozkaz; i < args.Length; i++)
            {
                // Each remaining argument is sent as a separate command, in order.
                string wynik = drukarka.DF_Wyslij_Rozkaz_Z_Potwierdzeniem(args[i]);
                Console.WriteLine("Rozkaz " + args[i] + ": " + wynik);
                if (wynik == "ODCZYT")
                    Console.WriteLine("Buffor: " + BitConverter.ToString(drukarka.Buffor));
            }

            if (interfejs != "RDP")
                Console.WriteLine("Ostatni błąd: " + drukarka.DF_Zapytaj_o_blad(args[1]));
            Console.WriteLine("Rozłączenie: " + drukarka.DF_Disconnect(interfejs));
        }
    }
}
