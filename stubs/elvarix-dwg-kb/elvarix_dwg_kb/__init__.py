"""Stand-in for the elvarix-dwg-kb drawing knowledge base package, for testing the TorleNix tray."""
from importlib import metadata

try:
    __version__ = metadata.version("elvarix-dwg-kb")
except metadata.PackageNotFoundError:
    __version__ = "0.0.0"
