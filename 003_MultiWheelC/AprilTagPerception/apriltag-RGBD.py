#!/usr/bin/env python3
"""AprilTag RGB-D detection worker started by ApriltagRgbdWorker (python -X utf8 apriltag-RGBD.py --worker).

Requests on stdin, one per frame: u32 LE length, then "RGBD", version 1, 3 zero bytes, width u32,
height u32, 1 u32, depth scale f32 (raw depth * scale = metres), width*height BGR bytes, then
width*height float32 depths. Reply on stdout: status byte (0 = tags, 1 = no tags, 2 = failure),
u32 LE length, UTF-8 text. Per tag the text holds "QR <id> Corners:", 4 corner lines (pixels),
"Position:" and "x y z" (mm, camera frame: x right, y down, z forward), "Rotation:" and
"roll pitch yaw" (degrees; tag axes in the camera frame = Rz(yaw)*Ry(pitch)*Rx(roll)), and
"PoseSource: rgb" when the tag had no valid depth and its distance comes from the tag size alone.
The calibration comes as JSON in APRILTAG_CAMERA_CONFIG: width, height, fx, fy, cx, cy,
distortion (8 coefficients k1 k2 p1 p2 k3 k4 k5 k6), tag_size_m. Needs Debian's python3-apriltag.
"""
import json
import math
import os
import struct
import sys
import traceback

import numpy as np
from apriltag import apriltag

FAMILY = "tag36h11"
HEADER = 24


def log(message):
    print(message, file=sys.stderr, flush=True)


def read_exact(stream, count):
    data = bytearray()
    while len(data) < count:
        chunk = stream.read(count - len(data))
        if not chunk:
            return None
        data.extend(chunk)
    return bytes(data)


def undistort(points, config):
    """Pixel points -> ideal normalized image coordinates (inverse of the rational distortion model)."""
    k1, k2, p1, p2, k3, k4, k5, k6 = config["distortion"]
    x0 = (points[:, 0] - config["cx"]) / config["fx"]
    y0 = (points[:, 1] - config["cy"]) / config["fy"]
    x, y = x0.copy(), y0.copy()
    for _ in range(20):
        r2 = x * x + y * y
        radial = (1 + ((k6 * r2 + k5) * r2 + k4) * r2) / (1 + ((k3 * r2 + k2) * r2 + k1) * r2)
        dx = 2 * p1 * x * y + p2 * (r2 + 2 * x * x)
        dy = p1 * (r2 + 2 * y * y) + 2 * p2 * x * y
        x = (x0 - dx) * radial
        y = (y0 - dy) * radial
    return np.stack([x, y], axis=1)


def planar_pose(normalized, size):
    """Tag pose from its 4 corners (order lb, rb, rt, lt) via the plane homography.

    Tag frame: origin at the tag centre, x right, y down, z into the tag, so a tag facing the
    camera upright has the identity rotation."""
    h = size / 2
    tag = [(-h, h), (h, h), (h, -h), (-h, -h)]
    rows = []
    for (X, Y), (u, v) in zip(tag, normalized):
        rows.append([X, Y, 1, 0, 0, 0, -u * X, -u * Y, -u])
        rows.append([0, 0, 0, X, Y, 1, -v * X, -v * Y, -v])
    H = np.linalg.svd(np.asarray(rows))[2][-1].reshape(3, 3)
    scale = 2.0 / (np.linalg.norm(H[:, 0]) + np.linalg.norm(H[:, 1]))
    if H[2, 2] * scale < 0:
        scale = -scale
    r1, r2, t = H[:, 0] * scale, H[:, 1] * scale, H[:, 2] * scale
    u, _, vt = np.linalg.svd(np.stack([r1, r2, np.cross(r1, r2)], axis=1))
    rotation = u @ np.diag([1, 1, np.linalg.det(u @ vt)]) @ vt
    return rotation, t


def depth_at(depths, width, height, center, scale):
    """Median of the valid depths (metres) in a 5x5 window at the tag centre; None when there are none."""
    cx, cy = int(round(center[0])), int(round(center[1]))
    window = depths[max(cy - 2, 0):min(cy + 3, height), max(cx - 2, 0):min(cx + 3, width)].ravel() * scale
    valid = window[np.isfinite(window) & (window > 0)]
    return float(np.median(valid)) if valid.size else None


def describe(detection, depths, width, height, depth_scale, config):
    corners = np.asarray(detection["lb-rb-rt-lt"], dtype=np.float64)
    rotation, position = planar_pose(undistort(corners, config), config["tag_size_m"])
    depth = depth_at(depths, width, height, detection["center"], depth_scale)
    if depth is not None:
        position = position * (depth / position[2])
    roll = math.degrees(math.atan2(rotation[2, 1], rotation[2, 2]))
    pitch = math.degrees(math.asin(max(-1.0, min(1.0, -rotation[2, 0]))))
    yaw = math.degrees(math.atan2(rotation[1, 0], rotation[0, 0]))
    values = list(position * 1000) + [roll, pitch, yaw]
    if not all(math.isfinite(v) for v in values):
        return None
    log("[APRILTAG_QUALITY] id=%d hamming=%d margin=%.1f depth_m=%s" % (
        detection["id"], detection["hamming"], detection["margin"],
        "none" if depth is None else "%.3f" % depth))
    lines = ["QR %d Corners:" % detection["id"]]
    lines += ["(%.3f, %.3f)" % (x, y) for x, y in corners]
    lines += ["Position:", "%.3f %.3f %.3f" % tuple(values[:3]),
              "Rotation:", "%.4f %.4f %.4f" % tuple(values[3:])]
    if depth is None:
        lines.append("PoseSource: rgb")
    return "\n".join(lines)


def handle(payload, detector, config):
    if len(payload) < HEADER or payload[:4] != b"RGBD" or payload[4] != 1:
        raise ValueError("bad request header")
    width, height, _, depth_scale = struct.unpack_from("<IIIf", payload, 8)
    pixels = width * height
    if len(payload) != HEADER + pixels * 7:
        raise ValueError("request length %d does not match %dx%d" % (len(payload), width, height))
    bgr = np.frombuffer(payload, np.uint8, pixels * 3, HEADER).reshape(height, width, 3)
    depths = np.frombuffer(payload, "<f4", pixels, HEADER + pixels * 3).reshape(height, width)
    gray = (bgr[:, :, 0] * 0.114 + bgr[:, :, 1] * 0.587 + bgr[:, :, 2] * 0.299).round().astype(np.uint8)
    blocks = [describe(d, depths, width, height, depth_scale, config) for d in detector.detect(gray)]
    blocks = [b for b in blocks if b]
    return (0, "\n".join(blocks) + "\n") if blocks else (1, "")


def main():
    if "--worker" not in sys.argv[1:]:
        log("usage: apriltag-RGBD.py --worker  (requests on stdin, see the header of this file)")
        return 2
    config = json.loads(os.environ["APRILTAG_CAMERA_CONFIG"])
    detector = apriltag(FAMILY)
    stdin, stdout = sys.stdin.buffer, sys.stdout.buffer
    while True:
        length = read_exact(stdin, 4)
        if length is None:
            return 0
        payload = read_exact(stdin, struct.unpack("<I", length)[0])
        if payload is None:
            return 0
        try:
            status, text = handle(payload, detector, config)
        except Exception as error:
            log(traceback.format_exc().rstrip())
            status, text = 2, str(error)
        body = text.encode("utf-8")
        stdout.write(struct.pack("<BI", status, len(body)) + body)
        stdout.flush()


if __name__ == "__main__":
    sys.exit(main())
