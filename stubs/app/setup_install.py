"""Stand-in for the product's install manager: `manage --root ROOT uninstall` says what it removes
for ROOT and ends with 0."""
import argparse

parser = argparse.ArgumentParser()
parser.add_argument("command", choices=["manage"])
parser.add_argument("--root", required=True)
parser.add_argument("action", choices=["uninstall"])
args = parser.parse_args()
print("uninstall: removing the service, autostart and firewall rules of " + args.root, flush=True)
