#!/usr/bin/env python3
"""Stands in for the update server behind AppSettings.UpdateServiceBaseAddress, which cannot be had here.

Answers the GET requests of PribeTix.Model.UpdateService.SoftwareUpdateService from a data file
(default: updates.json next to this script, read anew on every request) and serves the setup
archives named there as downloadUri. Listens on 127.0.0.1 only.
  python3 update_server.py [PORT] [--data FILE]     (PORT default 5087; 0 picks a free port)
"{base}" in the data file becomes http://127.0.0.1:PORT.
"""
import argparse
import io
import json
import os
import re
import zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PREFIX = "/update-galdavik/v1"


def load_data(path, base):
    with open(path, encoding="utf-8") as f:
        return json.loads(f.read().replace("{base}", base))


def build_archive(entries, data_dir):
    # The launcher unzips Belegtransfer5.exe and starts belegtransfer\GALDAVIKSetup.exe from it;
    # the entry keeps that name literally, so it is found on Linux too. Mode 755 keeps it runnable.
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w") as archive:
        for entry_name, source in entries.items():
            info = zipfile.ZipInfo(entry_name)
            info.external_attr = 0o100755 << 16
            with open(os.path.join(data_dir, source), "rb") as f:
                archive.writestr(info, f.read())
    return buffer.getvalue()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        data = load_data(self.server.data_path, self.server.base)
        apps = data.get("apps", {})

        m = re.fullmatch(PREFIX + r"/apps/([^/]+)/latest-version-info", url.path)
        if m and m.group(1) in apps:
            return self.send_json(apps[m.group(1)]["latest"])

        m = re.fullmatch(PREFIX + r"/apps/([^/]+)/restricted-version-info", url.path)
        if m and m.group(1) in apps:
            asked = {b.strip() for b in query.get("bnrs", "").split(",") if b.strip()}
            for restricted in apps[m.group(1)].get("restricted", []):
                if asked & {str(b) for b in restricted["bnrs"]}:
                    info = {k: v for k, v in restricted.items() if k != "bnrs"}
                    return self.send_json(dict(info, activated=True))
            return self.send_json({"activated": False})

        if url.path == PREFIX + "/operability/requirements":
            for requirement in data.get("requirements", []):
                if (requirement["edition"] == query.get("edition")
                        and requirement["version"] == query.get("version")):
                    return self.send_json({k: requirement.get(k) for k in
                                           ("condition", "details", "extension", "evaluation")})

        m = re.fullmatch(r"/download/([^/]+)", url.path)
        if m and m.group(1) in data.get("archives", {}):
            body = build_archive(data["archives"][m.group(1)], os.path.dirname(self.server.data_path))
            return self.send_body(body, "application/octet-stream")

        self.send_error(404)

    def send_json(self, value):
        self.send_body(json.dumps(value).encode("utf-8"), "application/json; charset=utf-8")

    def send_body(self, body, content_type):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the GALDAVIK update server.")
    parser.add_argument("port", nargs="?", type=int, default=5087)
    parser.add_argument("--data", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "updates.json"))
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.data_path = os.path.abspath(args.data)
    server.base = f"http://127.0.0.1:{server.server_port}"
    print(f"listening on {server.base}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
