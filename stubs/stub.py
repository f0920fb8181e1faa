"""Shared by the Python stand-ins in stubs/ (not a stand-in itself): the one log that they all append to,
$MIRORIA_STUB_LOG (default /tmp/miroria-stubs.log), and Windows-style /Key:value arguments."""
import os
import sys


def log(text, name=None):
    """Appends '<program name>: <text>' (a list is joined by one space) to the stand-ins' log."""
    if not isinstance(text, str):
        text = " ".join(text)
    with open(os.environ.get("MIRORIA_STUB_LOG") or "/tmp/miroria-stubs.log", "a", encoding="utf-8") as f:
        f.write((name or os.path.basename(sys.argv[0])) + ": " + text + "\n")


def opts(args):
    """'/Key:value' -> {'key': 'value'} (quotes around the value dropped), '/Flag' -> {'flag': True}."""
    d = {}
    for a in args:
        if a.startswith("/"):
            k, colon, v = a[1:].partition(":")
            d[k.lower()] = v.strip('"') if colon else True
    return d
