#!/usr/bin/env python3
"""Summary plot of one closed-loop tracking experiment.

Reads the CSV written by EmClosedLoopTrackingExperiment (TrackingExperimentRecorderAdapter) and saves
<csv name>_summary_6plots.png in --output-dir: path, lateral error, heading error, speed, remaining
distance and yaw rate over time. Run by EmClosedLoopPlotLauncher as
`python plot_new_controller_experiment.py <csv> --output-dir <dir>`.
"""
import argparse
import csv
import os
import sys

try:
    import matplotlib
except ModuleNotFoundError:
    # Debian's python3-matplotlib installs for /usr/bin/python3, which need not be the `python`
    # first on PATH.
    if os.path.exists("/usr/bin/python3") and os.path.realpath(sys.executable) != os.path.realpath("/usr/bin/python3"):
        os.execv("/usr/bin/python3", ["/usr/bin/python3"] + sys.argv)
    raise
matplotlib.use("Agg")
import matplotlib.pyplot as plt


def number(text):
    try:
        return float(text)
    except (TypeError, ValueError):
        return float("nan")


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("csv")
    parser.add_argument("--output-dir", default=None)
    args = parser.parse_args()

    with open(args.csv, newline="", encoding="utf-8-sig") as handle:
        rows = list(csv.DictReader(handle))
    if not rows:
        sys.exit("no rows in " + args.csv)

    def column(name):
        return [number(row.get(name)) for row in rows]

    t = column("ElapsedSeconds")
    first, last = rows[0], rows[-1]
    figure, axes = plt.subplots(3, 2, figsize=(14, 12))
    figure.suptitle("%s  (%d cycles, dropped %s)" % (first.get("TrajectoryName", ""), len(rows), last.get("DroppedCycles", "0")))

    path = axes[0][0]
    path.plot(column("StateXMeters"), column("StateYMeters"), label="vehicle")
    path.plot([number(first["ReferenceStartX"]) / 1000.0, number(first["ReferenceEndX"]) / 1000.0],
              [number(first["ReferenceStartY"]) / 1000.0, number(first["ReferenceEndY"]) / 1000.0],
              "o--", label="reference start / end")
    path.set_xlabel("x (m)")
    path.set_ylabel("y (m)")
    path.set_title("Path")
    path.axis("equal")
    path.legend()

    panels = [
        (axes[0][1], "Lateral error (m)", [("ControlLateralErrorMeters", "lateral error")]),
        (axes[1][0], "Heading error (rad)", [("ControlHeadingErrorRadians", "heading error")]),
        (axes[1][1], "Speed (m/s)", [("ControlReferenceSpeedMetersPerSecond", "reference"),
                                     ("RequestedVxMetersPerSecond", "requested vx"),
                                     ("StateBodyVxMetersPerSecond", "measured vx")]),
        (axes[2][0], "Remaining distance (m)", [("ControlRemainingDistanceMeters", "remaining")]),
        (axes[2][1], "Yaw rate (rad/s)", [("RequestedOmegaRadiansPerSecond", "requested"),
                                          ("StateBodyOmegaRadiansPerSecond", "measured")]),
    ]
    for axis, title, series in panels:
        for name, label in series:
            axis.plot(t, column(name), label=label)
        axis.set_title(title)
        axis.set_xlabel("t (s)")
        axis.grid(True)
        axis.legend()

    output_dir = args.output_dir or os.path.dirname(os.path.abspath(args.csv))
    os.makedirs(output_dir, exist_ok=True)
    target = os.path.join(output_dir, os.path.splitext(os.path.basename(args.csv))[0] + "_summary_6plots.png")
    figure.tight_layout()
    figure.savefig(target, dpi=100)
    print(target)


if __name__ == "__main__":
    main()
