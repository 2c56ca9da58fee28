import json
import os
import re
import socket
import subprocess
import sys
import time
from datetime import datetime, timedelta, timezone

import pexpect
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))


def event(record_id, age, channel="Microsoft-Windows-Sysmon/Operational"):
    when = (datetime.now(timezone.utc) - timedelta(seconds=age)).isoformat()
    record = f"<EventRecordID>{record_id}</EventRecordID>" if record_id else ""
    return (f"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><EventID>1</EventID>"
            f"<TimeCreated SystemTime='{when}'/>{record}<Channel>{channel}</Channel></System>"
            f"<RenderingInfo><Message>Event {record_id}\r\nrun</Message></RenderingInfo></Event>")


@pytest.fixture(scope="module")
def run(tmp_path_factory):
    log = tmp_path_factory.mktemp("log") / "events.xml"
    first = event(100, 400) + event(101, 9) + event(500, 8, "Security") + event(None, 7) + event(102, 6)
    log.write_text(f"<Events>{first}</Events>")
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        port = s.getsockname()[1]
    server = subprocess.Popen([sys.executable, f"{ROOT}/stubs/check_server.py", str(port)])
    time.sleep(1)
    program = pexpect.spawn("dotnet", [f"{ROOT}/src/bin/Debug/net10.0/Sysmon_console.dll"], encoding="utf-8", timeout=60,
                            env=dict(os.environ, EVENTLOG_XML=str(log), API_URL=f"http://127.0.0.1:{port}/check.php"))
    program.expect("API Result :.*\n")
    yield program, log, first, program.before + program.after
    program.terminate(force=True)
    server.terminate()


def test_collect(run):
    assert "Total Records Counts : 2" in run[3]


def test_report(run):
    records = json.loads(re.search("json(.*)", run[3]).group(1)).values()
    assert [r["Desc"] for r in records] == ["Event 101-newAttr-run", "Event 102-newAttr-run"]
    assert "API Result :2 records received, 2 stored" in run[3]


def test_watch(run):
    program, log, first, _ = run
    log.write_text(f"<Events>{first}{event(103, 0)}</Events>")
    program.send("k")
    program.expect("Total Records Counts : 3", timeout=300)
    program.expect("API Result :3 records received, 3 stored")
