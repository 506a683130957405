# Command server status
# Stand-in for an external PyMCS script (stubs/PyMCS; the first line above is its menu label):
# asks MicroscopeControl's JSON command server on 127.0.0.1:16951 for a ping and the device
# list and reports the replies. gui/script_gui.py calls run(output), output showing one line.

import json
import socket
import struct

HOST = "127.0.0.1"
PORT = 16951


def _receive_exactly(connection, count):
    data = b""
    while len(data) < count:
        chunk = connection.recv(count - len(data))
        if not chunk:
            raise ConnectionError("The server closed the connection.")
        data += chunk
    return data


def send_command(connection, component_name, command_name, **arguments):
    """Sends one command (4-byte little-endian length, then ASCII JSON) and returns the reply."""
    command = dict(ComponentName=component_name, CommandName=command_name, **arguments)
    message = json.dumps(command).encode("ascii")
    connection.sendall(struct.pack("<i", len(message)) + message)
    length = struct.unpack("<I", _receive_exactly(connection, 4))[0]
    return json.loads(_receive_exactly(connection, length).decode("ascii"))


def run(output):
    with socket.create_connection((HOST, PORT), timeout=10) as connection:
        reply = send_command(connection, "System", "Ping")
        output("Ping: " + ("ok" if reply["Success"] else reply["ErrorMessage"]))

        reply = send_command(connection, "System", "GetDeviceList")
        if not reply["Success"]:
            output("Device list: " + reply["ErrorMessage"])
            return
        for name, device_type in zip(reply["DeviceNames"], reply["DeviceTypes"]):
            output(name + ": " + device_type)
