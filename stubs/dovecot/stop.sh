#!/usr/bin/env bash
# Stops the Dovecot that start.sh started.
dir=${MAIL_DIR:-/tmp/backend-dovecot}
/usr/sbin/dovecot -c "$dir/dovecot.conf" stop
