#!/usr/bin/env bash
# chat-assist (Sohbet, Asistan): the tests start their server stand-ins themselves, in-process on free
# 127.0.0.1 ports: stubs/ChatServer (account + chat hub + file transfer) and stubs/MeetingServer (with the
# assistant endpoints). Nothing to install or start here.
set -euo pipefail
echo "chat-assist: sunucu yerine geçenleri testler kendisi başlatır; kurulacak bir şey yok."
