# Stand-in for the external PyMCS script window (stubs/PyMCS). MicroscopeControl's PyMCS launcher
# starts it as `python -E gui/script_gui.py <script name>`; it loads scripts/<script name>.py and,
# on Run, calls the script's run(output) in a worker thread, showing each reported line.

import importlib.util
import os
import queue
import sys
import threading
import tkinter as tk
from tkinter.scrolledtext import ScrolledText


def load_script(name):
    """Returns the script's label (its first line without '#') and the loaded module."""
    folder = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
    path = os.path.join(folder, "scripts", name + ".py")
    with open(path) as script_file:
        label = script_file.readline()[1:].strip()
    spec = importlib.util.spec_from_file_location(name, path)
    module = importlib.util.module_from_spec(spec)
    spec.loader.exec_module(module)
    return label, module


def main():
    if len(sys.argv) != 2:
        sys.exit("usage: script_gui.py <script name>")
    label, script = load_script(sys.argv[1])

    root = tk.Tk()
    root.title(label)
    text = ScrolledText(root, width=70, height=16, state="disabled")
    text.pack(fill="both", expand=True)
    lines = queue.Queue()

    def work():
        try:
            script.run(lines.put)
            lines.put("Done.")
        except Exception as error:
            lines.put("Error: " + str(error))

    # tkinter is used from the main thread only: the worker queues lines, this shows them.
    def show_lines():
        while not lines.empty():
            text.configure(state="normal")
            text.insert("end", lines.get() + "\n")
            text.configure(state="disabled")
        root.after(100, show_lines)

    tk.Button(root, text="Run", command=lambda: threading.Thread(target=work, daemon=True).start()).pack()
    show_lines()
    root.mainloop()


if __name__ == "__main__":
    main()
