# An external CW decoder for the tests, speaking the program's protocol: stdin carries blocks of
# an int32 count and that many float32 samples (count 0 = flush, -1 = reset); stdout answers one
# JSON object a line. On each flush it reports how many samples it was given since the last
# reset, at what rate, and their peak. Usage: external_cw_decoder.py RATE
import json, struct, sys

rate = int(sys.argv[1])
samples, peak = 0, 0.0
print(json.dumps({"ready": True}), flush=True)
stdin = sys.stdin.buffer
while len(head := stdin.read(4)) == 4:
    count = struct.unpack("<i", head)[0]
    if count == -1:
        samples, peak = 0, 0.0
    elif count == 0:
        print(json.dumps({"text": f"{samples} samples at {rate} Hz, peak {peak:.2f} "}), flush=True)
    else:
        values = struct.unpack(f"<{count}f", stdin.read(4 * count))
        samples += count
        peak = max(peak, max(abs(v) for v in values))
