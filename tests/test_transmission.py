"""End-to-end tests: the built FileTransmission.exe under Mono against the stand-in server."""
import os
import shutil
import socket
import stat
import subprocess
import sys
import threading

import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
sys.path.insert(0, os.path.join(ROOT, "stubs"))
import transmission_server as stand_in  # noqa: E402
BUILD = os.path.join(ROOT, "src", "FileTransmission", "FileTransmission", "bin", "Debug", "net48")
CONFIG = """<?xml version="1.0" encoding="utf-8" ?>
<configuration>
  <appSettings>
    <add key="DataLocation" value="{data}/" />
    <add key="ConfigFileLocation" value="{data}/hero.cfg" />
    <add key="Server" value="http://127.0.0.1:{port}" />
    <add key="Log" value="{data}/Log/" />
    <add key="userName" value="office" />
    <add key="password" value="{password}" />
    <add key="ReadDBF" value="{readdbf}" />
    <add key="Cert" value="TestClient" />
  </appSettings>
</configuration>
"""


@pytest.fixture(scope="session")
def home(tmp_path_factory):
    home = tmp_path_factory.mktemp("home")
    store = home / ".config" / ".mono" / "certs" / "My"
    store.mkdir(parents=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", "/dev/null",
                    "-subj", "/CN=TestClient", "-outform", "DER", "-out", str(store / "TestClient.cer")],
                   check=True, capture_output=True)
    return home


class Office:
    """A data folder, a stand-in server with its own folder, and a way to run the program against them."""

    def __init__(self, root, home, hero):
        self.root, self.home = root, home
        self.data, self.server = root / "data", root / "server"
        self.write("hero.cfg", hero)
        with socket.socket() as s:
            s.bind(("127.0.0.1", 0))
            self.port = s.getsockname()[1]
        self.stub = subprocess.Popen([sys.executable, os.path.join(ROOT, "stubs", "transmission_server.py"),
                                      str(self.port), str(self.server), "office", "secret"],
                                     stdout=subprocess.PIPE, stderr=subprocess.DEVNULL, text=True)
        self.stub.stdout.readline()

    def write(self, path, text, under=None):
        path = (under or self.data) / path
        path.parent.mkdir(parents=True, exist_ok=True)
        path.write_text(text)
        return path

    def run(self, password="secret", readdbf=""):
        app = self.root / "app"
        if not app.exists():
            shutil.copytree(BUILD, str(app))
        (app / "FileTransmission.exe.config").write_text(
            CONFIG.format(data=self.data, port=self.port, password=password, readdbf=readdbf))
        env = dict(os.environ, HOME=str(self.home))
        env.pop("XDG_CONFIG_HOME", None)
        subprocess.run(["mono", str(app / "FileTransmission.exe")], cwd=str(self.root), env=env,
                       stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL, check=True, timeout=120)

    def log(self, name="unknownError.txt"):
        return "".join(p.read_text() for p in self.data.glob("Log/*/" + name))


@pytest.fixture
def office(tmp_path, home, request):
    office = Office(tmp_path, home, getattr(request, "param", "0-456\n123\n"))
    yield office
    office.stub.terminate()
    office.stub.wait()


def read_only(path):
    return not path.stat().st_mode & (stat.S_IWUSR | stat.S_IWGRP | stat.S_IWOTH)


def test_upload_sends_each_type_once(office):
    files = {"MOH": office.write("drs/123/out/moh/m.txt", "moh"),
             "OBEC": office.write("out/obec/o.txt", "obec"),
             "MSG": office.write("drs/123/out/msg/g.txt", "msg")}
    office.run()
    received = office.server / "received" / "456" / "123"
    for kind, local in files.items():
        assert (received / kind / local.name).read_text() == local.read_text()
        assert read_only(local)
    shutil.rmtree(str(office.server / "received"))
    office.run()
    assert not (office.server / "received").exists()


def test_download_without_site_number_saves_and_acknowledges(office):
    outbox = office.server / "outbox" / "456"
    for kind in ("MOH", "OBEC", "MSG"):
        office.write("123/%s/%s.txt" % (kind, kind.lower()), kind + " for 123", under=outbox)
    office.write("MSGGEN/gen.txt", "for all", under=outbox)
    office.run()
    for path, text in (("drs/123/in/moh/moh.txt", "MOH for 123"), ("in/obec/obec.txt", "OBEC for 123"),
                       ("drs/123/in/msg/msg.txt", "MSG for 123"), ("in/msg/gen.txt", "for all")):
        assert (office.data / path).read_text() == text
        assert read_only(office.data / path)
    assert sorted(p.name for p in outbox.rglob("*.txt")) == ["gen.txt"]
    assert (office.server / "delivered" / "456" / "123" / "MOH" / "moh.txt").exists()


@pytest.mark.parametrize("office", ["1-456\n123\n"], indirect=True)
def test_download_with_site_number_checks_archive_and_local_copy(office):
    outbox = office.server / "outbox" / "456" / "123" / "MOH"
    folder = office.data / "drs" / "123" / "in" / "moh"
    office.write("archived.txt", "same", under=outbox)
    office.write("arc/archived.txt", "same", under=folder)
    office.write("changed.txt", "new content", under=outbox)
    office.write("changed.txt", "old", under=folder)
    office.write("new.txt", "fresh", under=outbox)
    office.run()
    assert not (folder / "archived.txt").exists()
    assert (folder / "changed.txt").read_text() == "new content" and read_only(folder / "changed.txt")
    assert (folder / "new.txt").read_text() == "fresh" and read_only(folder / "new.txt")
    assert not (folder / "temp").exists()


class FailingServer(stand_in.Handler):
    """The stand-in, but answering 500 to every OBEC file list and to every download."""

    def do_GET(self):
        if "requestType=OBEC&" in self.path:
            return self.answer(500, {"Message": "An error has occurred."})
        stand_in.Handler.do_GET(self)

    def do_POST(self):
        if self.path != stand_in.DOWNLOAD:
            return stand_in.Handler.do_POST(self)
        self.server.requested.append(self.body().decode())
        self.answer(500, {"Message": "An error has occurred."})


def test_download_error_status_saves_nothing(office):
    office.stub.terminate()
    office.stub.wait()
    server = stand_in.make_server(office.port, str(office.server), "office", "secret", FailingServer)
    server.requested = []
    threading.Thread(target=server.serve_forever, daemon=True).start()
    outbox = office.server / "outbox" / "456" / "123"
    moh = office.write("MOH/moh.txt", "moh", under=outbox)
    office.write("OBEC/obec.txt", "obec", under=outbox)
    office.run()
    server.shutdown()
    server.server_close()
    assert server.requested == ["outbox/456/123/MOH/moh.txt"]
    assert not (office.data / "drs" / "123" / "in" / "moh" / "moh.txt").exists() and moh.exists()
    assert "Unable to Download" in office.log()
    assert "500" in office.log("download/MOH.txt")


def test_wrong_password_logs_and_sends_nothing(office):
    office.write("drs/123/out/moh/m.txt", "moh")
    office.run(password="wrong")
    assert "Unable to connect to the Server" in office.log()
    assert not (office.server / "received").exists()


def test_readdbf_runs_before_transfer(office):
    script = office.write("readdbf.sh", '#!/bin/sh\necho "$@" > "%s/args"\nprintf "0-456\\n123\\n777\\n" > "%s/hero.cfg"\n'
                          % (office.data, office.data))
    script.chmod(0o755)
    (office.data / "hero.cfg").unlink()
    office.write("drs/777/out/moh/m.txt", "from 777")
    office.run(readdbf=str(script))
    assert (office.data / "args").read_text().strip() == "-v -s -a"
    assert (office.server / "received" / "456" / "777" / "MOH" / "m.txt").read_text() == "from 777"

    office.write("drs/123/out/moh/late.txt", "after failure")
    office.run(readdbf=str(office.root / "missing"))
    assert "Unable to run program at" in office.log()
    assert (office.server / "received" / "456" / "123" / "MOH" / "late.txt").exists()
