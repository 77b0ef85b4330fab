# Turns the R.java that aapt writes into the C# class that src/Resource.Designer.cs derives from.
import re, sys

names = {"anim": "Animation", "dimen": "Dimension", "attr": "Attribute"}
kinds, kind = {}, None
for line in open(sys.argv[1], encoding="utf-8"):
    m = re.match(r"\s*public static final class (\w+) \{", line)
    if m:
        kind = kinds.setdefault(names.get(m.group(1), m.group(1)[:1].upper() + m.group(1)[1:]), [])
        continue
    m = re.match(r"\s*public static final int (\w+)=(0x[0-9a-fA-F]+);", line)
    if m and kind is not None:
        kind.append("            public const int %s = %s;" % m.groups())
out = ["namespace _Microsoft.Android.Resource.Designer", "{", "    public partial class ResourceConstant", "    {"]
for name, consts in kinds.items():
    out += ["        public partial class " + name, "        {"] + consts + ["        }"]
out += ["    }", "}"]
open(sys.argv[2], "w", encoding="utf-8").write("\n".join(out) + "\n")
