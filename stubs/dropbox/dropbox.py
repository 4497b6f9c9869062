#!/usr/bin/env python3
"""Stand-in for the Dropbox client's status pipe, which Dropbox.cs (PerceelManager2009.Classes.Dropbox) asks
through stubs/dropbox/kernel32.c.

    python3 stubs/dropbox/dropbox.py <Dropbox folder>

Serves /tmp/DropboxPipe_<uid>. A request holds the folder in UTF-16 from byte 16; the answer holds its status
at byte 4: '0' the folder is not inside the Dropbox folder, '2' a file under the Dropbox folder changed in the
last two seconds (synchronizing), '1' up to date.
"""
import os
import signal
import socket
import sys
import time


def status(dropbox_folder, folder):
    if os.path.commonpath([dropbox_folder, os.path.realpath(folder)]) != dropbox_folder:
        return b'0'
    since = time.time() - 2
    for root, folders, files in os.walk(dropbox_folder):
        for name in folders + files:
            try:
                if os.lstat(os.path.join(root, name)).st_mtime > since:
                    return b'2'
            except OSError:
                return b'2'  # removed while we looked: a change
    return b'1'


def main():
    dropbox_folder = os.path.realpath(sys.argv[1])
    pipe_name = '/tmp/DropboxPipe_%d' % os.getuid()
    if os.path.exists(pipe_name):
        os.unlink(pipe_name)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    server.bind(pipe_name)
    server.listen()
    try:
        while True:
            connection, _ = server.accept()
            with connection:
                request = b''
                while chunk := connection.recv(65536):
                    request += chunk
                folder = request[16:].decode('utf-16-le', 'ignore').split('\0')[0]
                connection.sendall(request[:4] + status(dropbox_folder, folder))
    finally:
        os.unlink(pipe_name)


if __name__ == '__main__':
    main()
