#!/bin/sh
# Stand-in for the system browser (xdg-open) when trying Google's sign-in here: it opens the stand-in consent page
# with curl and follows its redirect to the launcher. GOOGLE_EMAIL signs in as that address, GOOGLE_DENY=1 refuses;
# with neither, nothing happens (cancel from the page, or wait for the time-out).
url="$1"
if [ -n "$GOOGLE_DENY" ]; then url="$url&deny=1"
elif [ -n "$GOOGLE_EMAIL" ]; then url="$url&login_hint=$GOOGLE_EMAIL"
else exit 0; fi
exec curl -sL -o /dev/null "$url"
