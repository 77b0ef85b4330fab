# Makes R from the resources with Debian's aapt and turns it into the C# class that
# src/Resource.Designer.cs derives from. aapt takes only lower-case file names, so the files are
# copied with lower-case names first and the C# names keep the case of the files.
import glob, os, re, shutil, subprocess, sys

res, manifest, out = sys.argv[1], sys.argv[2], sys.argv[3]
shutil.rmtree(out, ignore_errors=True)
case = {}
for f in glob.glob(os.path.join(res, "*", "*")):
    folder, name = os.path.basename(os.path.dirname(f)), os.path.basename(f)
    os.makedirs(os.path.join(out, "res", folder), exist_ok=True)
    shutil.copy(f, os.path.join(out, "res", folder, name.lower()))
    case[name.split(".")[0].lower()] = name.split(".")[0]
# aapt2 (same Debian package): aapt 1 insists on attr as type 0x01, but the ids pinned in
# public.xml put anim there.
subprocess.run(["aapt2", "compile", "--dir", os.path.join(out, "res"), "-o", os.path.join(out, "res.zip")], check=True)
subprocess.run(["aapt2", "link", "-o", os.path.join(out, "res.apk"), "--manifest", manifest, "--java", out,
                "-I", "/usr/share/android-framework-res/framework-res.apk", os.path.join(out, "res.zip")], check=True)
rjava = glob.glob(os.path.join(out, "**", "R.java"), recursive=True)[0]

names = {"anim": "Animation", "dimen": "Dimension", "attr": "Attribute"}
kinds, kind = {}, None
for line in open(rjava, encoding="utf-8"):
    m = re.match(r"\s*public static final class (\w+) \{", line)
    if m:
        kind = kinds.setdefault(names.get(m.group(1), m.group(1)[:1].upper() + m.group(1)[1:]), [])
        filed = m.group(1) not in ("id", "string", "color", "dimen", "array", "attr", "style", "styleable", "bool", "integer")
        continue
    m = re.match(r"\s*public static final int (\w+)=(0x[0-9a-fA-F]+);", line)
    if m and kind is not None:
        name = case.get(m.group(1), m.group(1)) if filed else m.group(1)
        kind.append("            public const int %s = %s;" % (name, m.group(2)))
lines = ["namespace _Microsoft.Android.Resource.Designer", "{", "    public partial class ResourceConstant", "    {"]
for name, consts in kinds.items():
    lines += ["        public partial class " + name, "        {"] + consts + ["        }"]
lines += ["    }", "}"]
open(os.path.join(out, "ResourceConstant.cs"), "w", encoding="utf-8").write("\n".join(lines) + "\n")
