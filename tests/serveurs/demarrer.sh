#!/usr/bin/env bash
# Démarre sur 127.0.0.1 les serveurs des essais de sources distantes : FTP et FTPS (pyftpdlib), SFTP (un sshd à
# part, un compte par mot de passe et un par clé), S3 (moto_server). Installe ce qui manque
# (apt-get, en root). Écrit leurs réglages dans DOSSIER/serveurs.json, que les essais lisent (FENDEZO_SERVEURS).
#   bash tests/serveurs/demarrer.sh [DOSSIER]      (par défaut /tmp/fendezo-serveurs)
set -euo pipefail
ici=$(cd "$(dirname "$0")" && pwd)
DOSSIER=${1:-/tmp/fendezo-serveurs}
PORT_FTP=${PORT_FTP:-2121} PORT_FTPS=${PORT_FTPS:-2990} PORT_SFTP=${PORT_SFTP:-2222} PORT_S3=${PORT_S3:-4569}
MDP=Essai-$RANDOM$RANDOM

paquets=()
/usr/bin/python3 -c 'import pyftpdlib, OpenSSL' 2>/dev/null || paquets+=(python3-pyftpdlib python3-openssl)
[ -x /usr/sbin/sshd ] || paquets+=(openssh-server)
if [ ${#paquets[@]} -gt 0 ]; then
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${paquets[@]}"
fi

# Ceux d'un lancement précédent s'arrêtent.
for pid in "$DOSSIER"/*.pid "$DOSSIER"/sftp/sshd.pid; do [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true; done
rm -rf "$DOSSIER" && mkdir -p "$DOSSIER/ftp" "$DOSSIER/sftp" /run/sshd
cd "$DOSSIER"

attendre() { for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done; echo "port $1 muet" >&2; return 1; }

# FTP et FTPS
openssl req -x509 -newkey rsa:2048 -nodes -keyout tls.key -out tls.crt -days 30 -subj /CN=127.0.0.1 2>/dev/null
setsid /usr/bin/python3 "$ici/ftp.py" "$PORT_FTP" "$PORT_FTPS" "$DOSSIER/ftp" fendezo "$MDP" tls.crt tls.key > ftp.log 2>&1 &
echo $! > ftp.pid

# SFTP : comptes du système, dépôt commun
for compte in fendezo-mdp fendezo-cle; do
  id "$compte" >/dev/null 2>&1 || useradd -M -d "$DOSSIER/sftp" -s /bin/sh "$compte"
done
echo "fendezo-mdp:$MDP" | chpasswd
usermod -p '*' fendezo-cle
ssh-keygen -q -t ed25519 -N '' -f sftp/hote
ssh-keygen -q -t ed25519 -N '' -f sftp/cle-client -C fendezo-cle
ssh-keygen -q -t ed25519 -N '' -f sftp/cle-inconnue -C inconnue
cp sftp/cle-client.pub sftp/fendezo-cle.pub
cat > sftp/sshd_config <<FIN
Port $PORT_SFTP
ListenAddress 127.0.0.1
HostKey $DOSSIER/sftp/hote
PidFile $DOSSIER/sftp/sshd.pid
AuthorizedKeysFile $DOSSIER/sftp/%u.pub
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
StrictModes no
AllowUsers fendezo-mdp fendezo-cle
Subsystem sftp internal-sftp
FIN
/usr/sbin/sshd -f "$DOSSIER/sftp/sshd_config" -E "$DOSSIER/sftp/sshd.log"

# S3 : moto_server, à défaut s3rver (npm, clé S3RVER) ; ni l'un ni l'autre ne vérifie la clé secrète.
if command -v moto_server >/dev/null; then
  setsid moto_server -H 127.0.0.1 -p "$PORT_S3" > s3.log 2>&1 &
  S3_ID=fendezo
else
  npm install -s --prefix "$DOSSIER/s3rver" s3rver@3 && mkdir -p s3
  setsid "$DOSSIER/s3rver/node_modules/.bin/s3rver" -a 127.0.0.1 -p "$PORT_S3" -d "$DOSSIER/s3" > s3.log 2>&1 &
  S3_ID=S3RVER
fi
echo $! > s3.pid

attendre "$PORT_FTP" && attendre "$PORT_FTPS" && attendre "$PORT_SFTP" && attendre "$PORT_S3"
cat > serveurs.json <<FIN
{
  "ftp": { "port": $PORT_FTP, "racine": "$DOSSIER/ftp", "identifiant": "fendezo", "motDePasse": "$MDP" },
  "ftps": { "port": $PORT_FTPS, "racine": "$DOSSIER/ftp", "identifiant": "fendezo", "motDePasse": "$MDP" },
  "sftp": { "port": $PORT_SFTP, "racine": "$DOSSIER/sftp/depot", "identifiant": "fendezo-mdp", "motDePasse": "$MDP",
            "identifiantCle": "fendezo-cle", "clePrivee": "$DOSSIER/sftp/cle-client", "cleInconnue": "$DOSSIER/sftp/cle-inconnue" },
  "s3": { "serveur": "http://127.0.0.1:$PORT_S3", "identifiant": "$S3_ID", "motDePasse": "S3RVER" }
}
FIN
mkdir -p sftp/depot
echo "Serveurs d'essai démarrés : $DOSSIER/serveurs.json"
