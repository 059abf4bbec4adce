"""Stand-in for the product's setup wizard: it prints the bundle it was given and ends with 0."""
import argparse
import os

parser = argparse.ArgumentParser()
parser.add_argument("--bundle", required=True)
parser.add_argument("--progress")
args = parser.parse_args()
print("setup wizard for bundle " + args.bundle, flush=True)
for name in sorted(os.listdir(args.bundle)):
    print("  " + name, flush=True)
