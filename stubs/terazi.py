#!/usr/bin/env python3
"""Seri porta bağlı bir terazinin yerine geçeni: bir pty açar, adını verilen yola bağlar, aldığı her
baytı o yolun yanındaki YOL.gelen dosyasına yazar ve her okumaya başlatıldığı satırla yanıt verir.
Kullanım: terazi.py YOL 'ST,GS,+  1.250kg\\r\\n'"""
import os, pty, sys, tty

yol, satir = sys.argv[1], sys.argv[2].encode("latin-1").decode("unicode_escape").encode("latin-1")
ana, uc = pty.openpty()
tty.setraw(ana)
tty.setraw(uc)
if os.path.lexists(yol):
    os.remove(yol)
os.symlink(os.ttyname(uc), yol)
with open(yol + ".gelen", "ab", buffering=0) as gelen:
    while True:
        gelen.write(os.read(ana, 4096))
        os.write(ana, satir)
