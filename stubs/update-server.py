#!/usr/bin/env python3
"""Stand-in for the shard's update server, which can't be had here.

The server's content is static files over HTTP. This script builds that folder from real files:
  OUT/manifest.json   version, baseUrl, files (path, size, sha256, mode), delete, launcher
  OUT/files/...       the game files: the given folders, plus the ClassicUO stand-in client
  OUT/novidades.txt   the news text
  OUT/DreamlandLauncher.exe  a newer launcher for the self-update (with --launcher)
Serve OUT with: python3 -m http.server 8080 --bind 127.0.0.1 --directory OUT
"""
import argparse, fnmatch, hashlib, json, os, shutil, subprocess, sys

HERE = os.path.dirname(os.path.abspath(__file__))


def sha256(path):
    h = hashlib.sha256()
    with open(path, 'rb') as f:
        for block in iter(lambda: f.read(1 << 20), b''):
            h.update(block)
    return h.hexdigest()


def main():
    p = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    p.add_argument('out', help='folder to build (replaced)')
    p.add_argument('--game', action='append', default=[], help='folder whose files become game files (repeatable)')
    p.add_argument('--version', default='1.0.0', help='game version shown after an update')
    p.add_argument('--dat', action='append', default=[], help='glob of game paths in DAT mode (kept once present)')
    p.add_argument('--delete', action='append', default=[], help='path the launcher removes (repeatable)')
    p.add_argument('--news', help='news text file (default: a short text)')
    p.add_argument('--launcher', help='newer DreamlandLauncher.exe to offer')
    p.add_argument('--launcher-version', help='version of --launcher')
    a = p.parse_args()

    files = os.path.join(a.out, 'files')
    shutil.rmtree(a.out, ignore_errors=True)
    os.makedirs(files)
    for game in a.game:
        shutil.copytree(game, files, dirs_exist_ok=True)

    client = os.path.join(HERE, 'ClassicUO')
    subprocess.run(['dotnet', 'build', client, '-c', 'Release', '-o', os.path.join(client, 'bin', 'out'), '-v', 'q', '-nologo'],
                   check=True, stdout=sys.stderr)
    os.makedirs(os.path.join(files, 'ClassicUO'), exist_ok=True)
    shutil.copy(os.path.join(client, 'bin', 'out', 'ClassicUO.exe'), os.path.join(files, 'ClassicUO', 'ClassicUO.exe'))

    entries = []
    for root, _, names in os.walk(files):
        for name in sorted(names):
            full = os.path.join(root, name)
            rel = os.path.relpath(full, files).replace(os.sep, '/')
            mode = 'dat' if any(fnmatch.fnmatch(rel, g) for g in a.dat) else 'full'
            entries.append({'path': rel, 'size': os.path.getsize(full), 'sha256': sha256(full), 'mode': mode})

    manifest = {'version': a.version, 'baseUrl': 'files/', 'files': sorted(entries, key=lambda e: e['path']), 'delete': a.delete}
    if a.launcher:
        if not a.launcher_version:
            p.error('--launcher needs --launcher-version')
        shutil.copy(a.launcher, os.path.join(a.out, 'DreamlandLauncher.exe'))
        manifest['launcher'] = {'version': a.launcher_version, 'url': 'DreamlandLauncher.exe',
                                'size': os.path.getsize(a.launcher), 'sha256': sha256(a.launcher)}

    if a.news:
        shutil.copy(a.news, os.path.join(a.out, 'novidades.txt'))
    else:
        with open(os.path.join(a.out, 'novidades.txt'), 'w', encoding='utf-8') as f:
            f.write(f'Versão {a.version} do servidor de testes.\n\nServidor local de atualizações.\n')

    with open(os.path.join(a.out, 'manifest.json'), 'w', encoding='utf-8') as f:
        json.dump(manifest, f, indent=2)
    print(f'{a.out}: {len(entries)} files, version {a.version}')


if __name__ == '__main__':
    main()
