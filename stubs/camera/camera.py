#!/usr/bin/python3
# Plain stand-in for a body camera's RTSP live stream: Debian's GStreamer RTSP server serving a
# live test pattern as H.264 and a tone as G.711 mu-law on 127.0.0.1.
# Usage: /usr/bin/python3 camera.py PORT PATH   (the start and the tests use 554 and the cuid)
import sys

import gi

gi.require_version("Gst", "1.0")
gi.require_version("GstRtspServer", "1.0")
from gi.repository import GLib, Gst, GstRtspServer

port, path = sys.argv[1], sys.argv[2]
Gst.init(None)

factory = GstRtspServer.RTSPMediaFactory()
factory.set_launch(
    "( videotestsrc is-live=true ! video/x-raw,width=320,height=240,framerate=10/1"
    " ! x264enc tune=zerolatency speed-preset=ultrafast key-int-max=10 bitrate=256"
    " ! rtph264pay name=pay0 pt=96 config-interval=-1"
    " audiotestsrc is-live=true ! audio/x-raw,rate=8000,channels=1 ! mulawenc"
    " ! rtppcmupay name=pay1 pt=0 )"
)
factory.set_shared(True)

server = GstRtspServer.RTSPServer()
server.set_address("127.0.0.1")
server.set_service(port)
server.get_mount_points().add_factory("/" + path, factory)
server.attach(None)
print(f"camera: rtsp://127.0.0.1:{port}/{path}", flush=True)
GLib.MainLoop().run()
