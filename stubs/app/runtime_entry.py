"""Stand-in for the product's agent, which runs the game servers: it says for which root it runs
and stays up until it is ended."""
import argparse
import time

parser = argparse.ArgumentParser()
parser.add_argument("--root", required=True)
print("agent running for --root " + parser.parse_args().root, flush=True)
while True:
    time.sleep(60)
