/*
 * Reads and writes rows of a MySQL table named communication, whose rows carry an ID plus DF_IN,
 * DF_OUT and STATE columns. Connect reads server, database, user and password from config.xml in
 * the current working directory and returns a connection that is not yet open, so callers must
 * pass it to OpenConnection before any query method. Every query method first checks that the
 * connection is open; if not, it shows a message box and does nothing. MySqlExceptions are shown
 * in a message box rather than thrown, so reads then return null or an empty table. The caller
 * owns the connection and ends it with CloseConnection.
 */
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.Xml;

using MySql.Data.MySqlClient;

namespace DF_PROTOCOL
{
    class DF_MySQL
    {
        /// <summary>
        /// These four fields hold the settings from the last Connect call; they are only used to
        /// build the connection string.
        /// </summary>
        private string server;
        private string database;
        private string uid;
        private string password;

        //Nawiązuje połączenie z bazą danych
        public MySqlConnection Connect()
        {
            //Zmiana bazy danych
            //Ustawienia połączenia w pliku config.xml (/CONFIG/DATABASE) w katalogu roboczym
            XmlDocument CONFIG = new XmlDocument();
            // The path is based on the process working directory, not the executable folder, so
            // starting the program from another directory makes Load fail with an exception that
            // is not caught here.
            CONFIG.Load(System.Environment.CurrentDirectory + "\\config.xml");
            // If the DATABASE node or any of its four children is missing, SelectSingleNode
            // returns null and the following InnerText access throws.
            XmlNode baza = CONFIG.SelectSingleNode("/CONFIG/DATABASE");
            server = baza.SelectSingleNode("Server").InnerText;
            database = baza.SelectSingleNode("Database").InnerText;
            uid = baza.SelectSingleNode("Uid").InnerText;
            password = baza.SelectSingleNode("Password").InnerText;
            //Inicjalizacja włąsności połączenia z bazą
            string connString = "SERVER=" + server + ";" + "DATABASE=" + database + ";" + "UID=" + uid + ";" + "PASSWORD=" + password + ";";
            // The returned connection is closed; query methods reject it until OpenConnection
            // succeeds.
            return new MySqlConnection(connString);
        }

        //Pobiera i zwraca datatable zawierające aktualnie znajdujące się w bazie informacje
        public DataTable GetData(MySqlConnection _conn)
        {
            // All columns of all rows are loaded, so the shape of the returned table follows the
            // table definition on the server.
            string Query = "SELECT * FROM communication";
            MySqlDataAdapter dataAdapter;
            DataTable dt = new DataTable();
            // When the connection is not open, the empty DataTable created above is returned after
            // the message box.
            if (_conn.State == ConnectionState.Open)
            {
                try
                {
                    MySqlCommand cmd = new MySqlCommand(Query, _conn);
                    dataAdapter = new MySqlDataAdapter(cmd);
                    dataAdapter.Fill(dt);
                }
                catch (MySqlException e)
                {
                    // Only MySqlException is caught here; other exception types reach the caller.
                    MessageBox.Show("Błąd: " + e.ToString());
                }
            }
            else
                MessageBox.Show("Brak Połączenia z Serwerem !!!");
            return dt;
        }

        //Sprawdza czy połączenie do bazy jest otwarte
        public bool isConnected(MySqlConnection _conn)
        {
            // Any state other than Open, such as Connecting or Broken, leaves the result false, so
            // the Closed check below does not change the outcome.
            bool result = false;
            if (_conn.State == ConnectionState.Open)
                result = true;
            if (_conn.State == ConnectionState.Closed)
                result = false;
            return result;
        }

        //Otwiera połączenie do bazy
        public bool OpenConnection(MySqlConnection _conn)
        {
            try
            {
                // On a MySqlException the message is shown and false is returned, so callers
                // should test the result before querying.
                _conn.Open();
                return true;
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        //Zamyka połączenie do bazy
        public bool CloseConnection(MySqlConnection _conn)
        {
            try
            {
                // Mirrors OpenConnection: true on success, false plus a message box on a
                // MySqlException.
                _conn.Close();
                return true;
            }
            catch (MySqlException ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
        }

        //Wstawia dane do konkretnej tabeli
        public void InsertData(MySqlConnection _conn, string IN, string OUT, string STATE)
        {
            // Four values are inserted by position, so the table must have exactly four columns in
            // this order; the first gets an empty string and the server decides what that means
            // for ID.
            string InsertQuery = "INSERT INTO communication VALUES('',@in,@out,@state)";
            if (_conn.State == ConnectionState.Open)
            {
                try
                {
                    MySqlCommand insertCmd = new MySqlCommand(InsertQuery, _conn);
                    // Null arguments are stored as empty strings, so a later GetIN on this row
                    // returns an empty string rather than null.
                    insertCmd.Parameters.AddWithValue("@in", IN ?? "");
                    insertCmd.Parameters.AddWithValue("@out", OUT ?? "");
                    insertCmd.Parameters.AddWithValue("@state", STATE ?? "");
                    insertCmd.ExecuteNonQuery();
                }
                catch (MySqlException e)
                {
                    MessageBox.Show("Błąd: " + e.ToString());
                }
            }
            else
                MessageBox.Show("Brak Połączenia z Serwerem !!!");
        }

        //Usuwa dany rekord z bądzy danych, wymagane ID
        public void DeleteData(MySqlConnection _conn, int ID)
        {
            // The integer ID is written into a quoted literal, for example ID 42 gives WHERE ID =
            // '42'.
            string DeleteQuery = "DELETE FROM communication WHERE ID = '" + ID + "'";
            if (_conn.State == ConnectionState.Open)
            {
                try
                {
                    MySqlCommand deleteCmd = new MySqlCommand(DeleteQuery, _conn);
                    // The affected row count is discarded, so deleting an ID that does not exist
                    // does nothing and reports nothing.
                    deleteCmd.ExecuteNonQuery();
                }
                catch (MySqlException e)
                {
                    MessageBox.Show("Błąd: " + e.ToString());
                }
            }
            else
                MessageBox.Show("Brak Połączenia z Serwerem !!!");
        }

        //Zwraca Stan danej komórki, wymagane ID
        public string GetState(MySqlConnection _conn, int ID)
        {
            // Stays null when the connection is closed, no row matches, or the query fails, so
            // callers cannot tell these cases apart.
            string result = null;
            string Query = "SELECT STATE FROM communication WHERE ID = '" + ID + "'";
            if (_conn.State == ConnectionState.Open)
            {
                try
                {
                    MySqlCommand cmd = new MySqlCommand(Query, _conn);
                    MySqlDataReader dataReader = cmd.ExecuteReader();
                    // If several rows matched, the value from the last one read would be kept.
                    while (dataReader.Read())
                        result = dataReader.GetString(0);
                    // The reader must be closed before the next command on this connection,
                    // because the connection allows only one open reader at a time.
                    dataReader.Close();
                }
                catch (MySqlException e)
                {
                    MessageBox.Show("Błąd: " + e.ToString());
                }
            }
            else
                MessageBox.Show("Brak Połączenia z Serwerem !!!");
            return result;
        }

        //Ustawia Stan danej komórki, wymagane IB, nowy STAN
        public void SetState(MySqlConnection _conn, int ID, string STATE)
        {
            // The new state goes in as a parameter while the ID is written into the text, as in
            // DeleteData.
            string Query = "UPDATE communication SET STATE=@state WHERE ID = '" + ID + "'";
            if (_conn.State == ConnectionState.Open)
            {
                try
                {
                    MySqlCommand cmd = new MySqlCommand(Query, _conn);
                    // Null becomes an empty string, matching InsertData.
                    cmd.Parameters.AddWithValue("@state", STATE ?? "");
                    cmd.ExecuteNonQuery();
                }
                catch (MySqlException e)
                {
                    MessageBox.Show("Błąd: " + e.ToString());
                }
            }
            else
                MessageBox.Show("Brak Połączenia z Serwerem !!!");
        }

        //Zwraca komórkę IN programu DataFlash, wymagane: ID
        public string GetIN(MySqlConnection _conn, int ID)
        {
            string result = null;
            // Same pattern as GetState, reading the DF_IN column instead.
            string Query = "SELECT DF_IN FROM communication WHERE ID = '" + ID + "'";
            if (_conn.State == ConnectionState.Open)
            {
                try
                {
                    MySqlCommand cmd = new MySqlCommand(Query, _conn);
                    MySqlDataReader dataReader = cmd.ExecuteReader();
                    while (dataReader.Read())
                        result = dataReader.GetString(0);
                    // Closed for the same reason as in GetState.
                    dataReader.Close();
                }
                catch (MySqlException e)
                {
                    MessageBox.Show("Błąd: " + e.ToString());
                }
            }
            else
                MessageBox.Show("Brak Połączenia z Serwerem !!!");
            return result;
        }

        //Ustawia komórkę IN programu DataFlash, wymagane: ID, IN
        public void SetIN(MySqlConnection _conn, int ID, string _IN)
        {
            // Updates only DF_IN; an unknown ID updates no rows without any message.
            string Query = "UPDATE communication SET DF_IN=@in WHERE ID = '" + ID + "'";
            if (_conn.State == ConnectionState.Open)
            {
                try
                {
                    MySqlCommand cmd = new MySqlCommand(Query, _conn);
                    cmd.Parameters.AddWithValue("@in", _IN ?? "");
                    cmd.ExecuteNonQuery();
                }
                catch (MySqlException e)
                {
                    MessageBox.Show("Błąd: " + e.ToString());
                }
            }
            else
                MessageBox.Show("Brak Połączenia z Serwerem !!!");
        }

        //Zwraca komórkę OUT programu DataFlash, wymagane: ID
        public string GetOUT(MySqlConnection _conn, int ID)
        {
            string result = null;
            // Same pattern as GetState, reading the DF_OUT column; returns null if the row does
            // not exist.
            string Query = "SELECT DF_OUT FROM communication WHERE ID = '" + ID + "'";
            if (_conn.State == ConnectionState.Open)
            {
                try
                {
                    MySqlCommand cmd = new MySqlCommand(Query, _conn);
                    MySqlDataReader dataReader = cmd.ExecuteReader();
                    while (dataReader.Read())
                        result = dataReader.GetString(0);
                    dataReader.Close();
                }
                catch (MySqlException e)
                {
                    MessageBox.Show("Błąd: " + e.ToString());
                }
            }
            else
                MessageBox.Show("Brak Połączenia z Serwerem !!!");
            return result;
        }

        //Ustawia komórkę OUT programu DataFlash, wymagane: ID, OUT
        public void SetOUT(MySqlConnection _conn, int ID, string _OUT)
        {
            // Updates only DF_OUT; null is stored as an empty string, and an unknown ID changes
            // nothing silently.
            string Query = "UPDATE communication SET DF_OUT=@out WHERE ID = '" + ID + "'";
            if (_conn.State == ConnectionState.Open)
            {
                try
                {
                    MySqlCommand cmd = new MySqlCommand(Query, _conn);
                    cmd.Parameters.AddWithValue("@out", _OUT ?? "");
                    cmd.ExecuteNonQuery();
                }
                catch (MySqlException e)
                {
                    MessageBox.Show("Błąd: " + e.ToString());
                }
            }
            else
                MessageBox.Show("Brak Połączenia z Serwerem !!!");
        }
    }
}
