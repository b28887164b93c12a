-- The local Jabber server that the client talks to (Debian's Prosody). Paths are relative to
-- this folder: run from it, with the config given by its full path, as ./start does. Accounts:
--   prosodyctl --config "$PWD/prosody.cfg.lua" register USER localhost PASSWORD
run_as_root = true
data_path = "data"
log = { info = "data/prosody.log" }
modules_enabled = { "roster"; "saslauth"; "tls"; "disco"; "offline" }
authentication = "internal_plain"
c2s_interfaces = { "127.0.0.1" }
c2s_ports = { 5222 }
s2s_ports = { }
certificates = "certs"

VirtualHost "localhost"
