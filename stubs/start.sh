#!/usr/bin/env bash
# Buduje i uruchamia w tle to, czego potrzebują testy i przykład: MariaDB z bazą service_tool,
# zaślepki drukarki (TCP i RS), parę pty socat z nakładką linii modemowych i przekaźnik RDP.
# Można uruchomić ponownie: najpierw kończy zaślepki, które sam wcześniej uruchomił.
# "bash stubs/start.sh stop" tylko je kończy.
set -eu
cd "$(dirname "$0")/.."
RUN=stubs/bin/run
mkdir -p "$RUN"

# Porty zaślepek drukarki i ścieżki pary pty (biblioteka / drukarka)
DRUKARKA_ZWORA=16001
DRUKARKA_BEZ_ZWORY=16002
DRUKARKA_OFF_LINE=16003
PTY_BIBLIOTEKA=/tmp/ndf_rs_biblioteka
PTY_DRUKARKA=/tmp/ndf_rs_drukarka
SLOT_PRZEKAZNIKA=1
SLOT_WOLNY=2

for plik in "$RUN"/*.pid; do
    [ -e "$plik" ] || continue
    kill "$(cat "$plik")" 2>/dev/null || true
    rm -f "$plik"
done
[ "${1:-}" = "stop" ] && exit 0

# Uruchamia w tle: nazwa, polecenie...; wyjście do pliku, numer procesu do pliku .pid
uruchom()
{
    local nazwa=$1
    shift
    setsid "$@" < /dev/null > "$RUN/$nazwa.log" 2>&1 &
    echo $! > "$RUN/$nazwa.pid"
}

czekaj_na_port()
{
    for i in $(seq 100); do
        (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.1
    done
    echo "start.sh: nic nie słucha na porcie $1" >&2
    return 1
}

dotnet build Niezawodna_Drukarka_Fiskalna.slnx > "$RUN/build.log" 2>&1 || { cat "$RUN/build.log"; exit 1; }
gcc -shared -fPIC -o stubs/bin/linie_modemu.so stubs/linie_modemu.c -ldl

# Ustawienia bazy danych z config.xml (/CONFIG/DATABASE), z którego czyta je DF_MySQL
CONFIG=src/Niezawodna_Drukarka_Fiskalna/Niezawodna_Drukarka_Fiskalna/config.xml
ustawienie()
{
    sed -n "s:.*<$1>\(.*\)</$1>.*:\1:p" $CONFIG | sed 's/&lt;/</g; s/&gt;/>/g; s/&amp;/\&/g'
}
SERWER_BAZY=$(ustawienie Server)
BAZA=$(ustawienie Database)
UZYTKOWNIK=$(ustawienie Uid)
HASLO=$(ustawienie Password)

# Baza danych dla DF_MySQL: host, baza, użytkownik, tabela i wolne sloty
grep -q "$SERWER_BAZY" /etc/hosts || echo "127.0.0.1 $SERWER_BAZY" >> /etc/hosts
service mariadb start > "$RUN/mariadb.log" 2>&1 || { cat "$RUN/mariadb.log"; exit 1; }
mysql <<SQL
CREATE DATABASE IF NOT EXISTS $BAZA;
CREATE USER IF NOT EXISTS '$UZYTKOWNIK'@'localhost' IDENTIFIED BY '$HASLO';
CREATE USER IF NOT EXISTS '$UZYTKOWNIK'@'%' IDENTIFIED BY '$HASLO';
GRANT ALL ON $BAZA.* TO '$UZYTKOWNIK'@'localhost';
GRANT ALL ON $BAZA.* TO '$UZYTKOWNIK'@'%';
SQL
mysql "$BAZA" < src/Niezawodna_Drukarka_Fiskalna/Niezawodna_Drukarka_Fiskalna/communication.sql
mysql "$BAZA" -e "REPLACE INTO communication VALUES ($SLOT_PRZEKAZNIKA, '', '', 'WOLNY'), ($SLOT_WOLNY, '', '', 'WOLNY');"

DRUKARKA=stubs/Drukarka/bin/Debug/net48/Drukarka.exe
uruchom drukarka_zwora mono $DRUKARKA TCP $DRUKARKA_ZWORA ZWORA
uruchom drukarka_bez_zwory mono $DRUKARKA TCP $DRUKARKA_BEZ_ZWORY
uruchom drukarka_off_line mono $DRUKARKA TCP $DRUKARKA_OFF_LINE OFF-LINE ZWORA

rm -f $PTY_BIBLIOTEKA $PTY_DRUKARKA
uruchom socat socat pty,raw,echo=0,link=$PTY_BIBLIOTEKA pty,raw,echo=0,link=$PTY_DRUKARKA
for i in $(seq 100); do
    [ -e $PTY_BIBLIOTEKA ] && [ -e $PTY_DRUKARKA ] && break
    sleep 0.1
done
uruchom drukarka_rs mono $DRUKARKA RS $PTY_DRUKARKA ZWORA

czekaj_na_port $DRUKARKA_ZWORA
czekaj_na_port $DRUKARKA_BEZ_ZWORY
czekaj_na_port $DRUKARKA_OFF_LINE
# Przekaźnik czyta config.xml z katalogu roboczego: uruchamia się w katalogu programu
uruchom przekaznik env -C stubs/Przekaznik/bin/Debug/net48 mono Przekaznik.exe $SLOT_PRZEKAZNIKA 127.0.0.1 $DRUKARKA_ZWORA
echo "start.sh: zaślepki uruchomione (dzienniki w $RUN)"
