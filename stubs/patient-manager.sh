#!/usr/bin/env bash
# A plain stand-in for the Patient Manager, the clinician's console: connects to the headset, sends the
# test's values (patient-manager.json) as one line, and prints each line that comes back until the headset closes.
# Settings: PATIENT_MANAGER_HOST (localhost) and PATIENT_MANAGER_PORT (5005, Communication's port).
set -e
exec 3<>"/dev/tcp/${PATIENT_MANAGER_HOST:-localhost}/${PATIENT_MANAGER_PORT:-5005}"
tr -d '\n' <"$(dirname "$0")/patient-manager.json" >&3
echo >&3
cat <&3
