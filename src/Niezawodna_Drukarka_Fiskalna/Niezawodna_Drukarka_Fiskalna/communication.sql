-- Tabela wymiany rozkazów interfejsu RDP (DF_MySQL): jeden wiersz na slot sesji pulpitu zdalnego.
-- STATE: WOLNY, IN (rozkaz w DF_IN czeka), OUT (odpowiedź w DF_OUT), ERROR (przekroczony czas).
CREATE TABLE IF NOT EXISTS communication
(
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    DF_IN VARCHAR(2048) NOT NULL DEFAULT '',
    DF_OUT VARCHAR(2048) NOT NULL DEFAULT '',
    STATE VARCHAR(16) NOT NULL DEFAULT ''
);
