#!/usr/bin/env python3
"""Stand-in for the Taiga release server, which can't be had here.

  release_feed.py publish FEED VERSION [--channel playtest] [--game "Taiga MMO.exe"]
      copies the game (by default the built stand-in from stubs/TaigaGame) and a small data file
      into FEED/releases/<channel>/<version>/ and writes FEED/releases/<channel>/latest.json from them.
  release_feed.py serve FEED [--port N] [--cert CERT --key KEY]
      serves FEED as static files on 127.0.0.1: plain HTTP on port 5080, or HTTPS on port 443
      when given a certificate and its key.
"""
import argparse, functools, hashlib, http.server, json, os, shutil, ssl, urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))


def publish(args):
    release = os.path.join(args.feed, "releases", args.channel, args.version)
    os.makedirs(os.path.join(release, "data"), exist_ok=True)
    shutil.copyfile(args.game, os.path.join(release, "Taiga MMO.exe"))
    with open(os.path.join(release, "data", "release.txt"), "w") as data:
        data.write(f"Taiga {args.channel} release {args.version}\n")
    files = []
    for folder, _, names in os.walk(release):
        for name in sorted(names):
            relative = os.path.relpath(os.path.join(folder, name), release).replace(os.sep, "/")
            content = open(os.path.join(folder, name), "rb").read()
            files.append({"relativePath": relative, "sha256": hashlib.sha256(content).hexdigest(), "byteSize": len(content),
                          "downloadUrl": urllib.parse.quote(f"releases/{args.channel}/{args.version}/{relative}")})
    manifest = {"appId": "taiga-mmo", "channel": args.channel, "version": args.version, "minimumLauncherVersion": "1.0.0",
                "entryExecutable": "Taiga MMO.exe", "files": files}
    with open(os.path.join(args.feed, "releases", args.channel, "latest.json"), "w") as latest:
        json.dump(manifest, latest, indent=2)
    print(f"Published {args.channel} {args.version} with {len(files)} files in {os.path.abspath(release)}")


def serve(args):
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.feed)
    port = args.port or (443 if args.cert else 5080)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
    if args.cert:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(args.cert, args.key)
        server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"Serving {os.path.abspath(args.feed)} on {'https' if args.cert else 'http'}://127.0.0.1:{port}", flush=True)
    server.serve_forever()


parser = argparse.ArgumentParser(description="Stand-in for the Taiga release server.")
commands = parser.add_subparsers(dest="command", required=True)
publish_command = commands.add_parser("publish")
publish_command.add_argument("feed")
publish_command.add_argument("version")
publish_command.add_argument("--channel", default="playtest")
publish_command.add_argument("--game", default=os.path.join(HERE, "TaigaGame", "bin", "Debug", "net48", "Taiga MMO.exe"))
publish_command.set_defaults(run=publish)
serve_command = commands.add_parser("serve")
serve_command.add_argument("feed")
serve_command.add_argument("--port", type=int)
serve_command.add_argument("--cert")
serve_command.add_argument("--key")
serve_command.set_defaults(run=serve)
arguments = parser.parse_args()
arguments.run(arguments)
