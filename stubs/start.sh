#!/bin/bash
# Starts the stand-ins for the store's servers: the SQL Server stand-in (PostgreSQL with the ERP database
# and the TDS front end), the SEFAZ Bloco X web service stand-in, and installs the test certificates.
# Settings (environment): BLOCOX_SQL_PORT (14330), BLOCOX_PG_DIR (/var/tmp/blocox-pg), BLOCOX_SEFAZ_PORT (18080).
# Safe to run again.
set -euo pipefail
AQUI="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
bash "$AQUI/sqlserver/start.sh"
if [ -f "$AQUI/sefaz/start.sh" ]; then bash "$AQUI/sefaz/start.sh"; fi
if [ -f "$AQUI/certificados/instalar.sh" ]; then bash "$AQUI/certificados/instalar.sh"; fi
