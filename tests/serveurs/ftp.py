# Serveurs FTP et FTPS (TLS explicite) des essais, sur 127.0.0.1 : un compte, une racine.
# ftp.py port port_tls racine identifiant mot_de_passe certificat cle
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

port, port_tls, racine, identifiant, mot_de_passe, certificat, cle = sys.argv[1:8]
comptes = DummyAuthorizer()
comptes.add_user(identifiant, mot_de_passe, racine, perm="elr")


class Tls(TLS_FTPHandler):
    certfile = certificat
    keyfile = cle


for genre, p in ((FTPHandler, port), (Tls, port_tls)):
    genre.authorizer = comptes
    serveur = FTPServer(("127.0.0.1", int(p)), genre)
serveur.serve_forever()  # une seule boucle sert les deux
