# Stand-in package maker: python3 stubs/make-package.py <version> <folder> writes
# <folder>/cockpit-windows-x64-<version>.zip with the stand-in app and placeholder helpers.
import json, sys, zipfile
version, folder = sys.argv[1], sys.argv[2]
with zipfile.ZipFile(f"{folder}/cockpit-windows-x64-{version}.zip", "w") as z:
    def add(name, data, mode=0o644):
        info = zipfile.ZipInfo(name); info.external_attr = (0o100000 | mode) << 16; z.writestr(info, data)
    add("Cockpit.exe", open(__file__.replace("make-package.py", "Cockpit.exe")).read(), 0o755)
    add("local-agent/Cockpit.LocalAgent.exe", "stand-in"); add("updater/Cockpit.Updater.exe", "stand-in")
    add("customer-release.json", json.dumps({"app": "com.galvaria.cockpit.customer", "version": version}))
