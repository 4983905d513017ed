# Stand-in for Windows: shared helpers of the programs in this folder. They read and change json
# files in the folder named by GALVEVEX_WINDOWS_STATE.
import ipaddress, json, os

def path(name):
    folder = os.environ.get("GALVEVEX_WINDOWS_STATE") or os.path.join(os.getcwd(), "windows-state")
    os.makedirs(folder, exist_ok=True)
    return os.path.join(folder, name)

def load(name, default):
    try:
        with open(path(name), encoding="utf-8-sig") as f:
            return json.load(f)
    except FileNotFoundError:
        return default

def save(name, value):
    with open(path(name), "w", encoding="utf-8") as f:
        json.dump(value, f, indent=2)

def record_launch(program, args):
    launched = load("launched.json", [])
    launched.append({"program": program, "arguments": args})
    save("launched.json", launched)

def is_loopback(address):
    try:
        return ipaddress.IPv4Address(address) in ipaddress.IPv4Network("127.0.0.0/8")
    except ValueError:
        return False

def hosts_lookup(name):
    """Names from this machine's hosts file only, so no query leaves the machine."""
    found = []
    with open("/etc/hosts", encoding="utf-8") as f:
        for line in f:
            fields = line.split("#", 1)[0].split()
            if len(fields) > 1 and (name.lower() in (n.lower() for n in fields[1:]) or fields[0] == name):
                found.append((fields[0], fields[1]))
    return found
