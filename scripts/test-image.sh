#!/bin/bash
# Builds small OCI test images without a docker engine and pushes them to the
# local registry (127.0.0.1:$REGISTRY_PORT): backend/testimage:1.0 (Debian, 2 layers)
# and backend/otherimage:2.0 (Alpine, 1 layer).
set -euo pipefail
G=${REGISTRY_PORT:-5055}
T=$(mktemp -d)
trap 'rm -rf "$T"' EXIT
/usr/bin/python3 - "$T" <<'PY'
import gzip, hashlib, io, json, os, sys, tarfile
root = sys.argv[1]

DEB_OS = '''PRETTY_NAME="Debian GNU/Linux 12 (bookworm)"
NAME="Debian GNU/Linux"
VERSION_ID="12"
VERSION="12 (bookworm)"
VERSION_CODENAME=bookworm
ID=debian
'''
def deb(name, ver, src=None):
    s = f"Package: {name}\nStatus: install ok installed\nPriority: optional\n"
    s += f"Architecture: amd64\n" + (f"Source: {src}\n" if src else "")
    return s + f"Version: {ver}\nDescription: test package {name}\n"
PKGS = [deb("libfoo1", "1.2-3+b1", "foo (1.2-3)"), deb("bar-utils", "2.0-1", "bar"),
        deb("zlib1g", "1:1.2.13.dfsg-1")]
EXTRA = [deb("curl", "7.88.1-10+deb12u5")]
ALP_OS = '''NAME="Alpine Linux"
ID=alpine
VERSION_ID=3.19.1
PRETTY_NAME="Alpine Linux v3.19"
'''
APK = "P:musl\nV:1.2.4_git20230717-r4\nA:x86_64\no:musl\n\nP:libcrypto3\nV:3.1.4-r5\nA:x86_64\no:openssl\n\n"

def blob(d, data):
    h = hashlib.sha256(data).hexdigest()
    os.makedirs(f"{d}/blobs/sha256", exist_ok=True)
    open(f"{d}/blobs/sha256/{h}", "wb").write(data)
    return "sha256:" + h

def layer(files):
    b = io.BytesIO()
    with tarfile.open(fileobj=b, mode="w", format=tarfile.PAX_FORMAT) as t:
        dirs = sorted({"/".join(p.split("/")[:i]) for p in files for i in range(1, p.count("/") + 1)})
        for p in dirs:
            i = tarfile.TarInfo(p); i.type = tarfile.DIRTYPE; i.mode = 0o755; t.addfile(i)
        for p, text in files.items():
            data = text.encode(); i = tarfile.TarInfo(p); i.size = len(data); i.mode = 0o644
            t.addfile(i, io.BytesIO(data))
    raw = b.getvalue()
    return raw, gzip.compress(raw, mtime=0)

def image(name, tag, layers):
    d = f"{root}/{name}"
    diff, descs = [], []
    for files in layers:
        raw, gz = layer(files)
        diff.append("sha256:" + hashlib.sha256(raw).hexdigest())
        descs.append({"mediaType": "application/vnd.oci.image.layer.v1.tar+gzip",
                      "digest": blob(d, gz), "size": len(gz)})
    cfg = json.dumps({"architecture": "amd64", "os": "linux",
                      "config": {"Env": ["PATH=/usr/bin:/bin"]},
                      "rootfs": {"type": "layers", "diff_ids": diff}}).encode()
    man = json.dumps({"schemaVersion": 2, "mediaType": "application/vnd.oci.image.manifest.v1+json",
                      "config": {"mediaType": "application/vnd.oci.image.config.v1+json",
                                 "digest": blob(d, cfg), "size": len(cfg)},
                      "layers": descs}).encode()
    idx = {"schemaVersion": 2, "manifests": [{"mediaType": "application/vnd.oci.image.manifest.v1+json",
           "digest": blob(d, man), "size": len(man), "annotations": {"org.opencontainers.image.ref.name": tag}}]}
    json.dump(idx, open(f"{d}/index.json", "w"))
    json.dump({"imageLayoutVersion": "1.0.0"}, open(f"{d}/oci-layout", "w"))

image("testimage", "1.0", [
    {"etc/os-release": DEB_OS, "var/lib/dpkg/status": "\n".join(PKGS)},
    {"var/lib/dpkg/status": "\n".join(PKGS + EXTRA)}])
image("otherimage", "2.0", [{"etc/os-release": ALP_OS, "lib/apk/db/installed": APK}])
PY
for i in testimage:1.0 otherimage:2.0; do
  skopeo copy -q --dest-tls-verify=false "oci:$T/${i%%:*}:${i#*:}" "docker://127.0.0.1:$G/backend/$i"
  echo "pushed 127.0.0.1:$G/backend/$i"
done
