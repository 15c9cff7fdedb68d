#!/bin/bash
# Tablo (spreadsheet) tests need no server: nothing to install or start.
exit 0
