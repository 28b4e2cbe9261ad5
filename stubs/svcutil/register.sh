#!/bin/sh
# Registers the svcutil stand-in's folder as a Windows SDK InstallationFolder in Mono's machine
# registry, where the client updater looks for svcutil.exe.
#   sh stubs/svcutil/register.sh <folder holding svcutil.exe>
set -e
folder=$(realpath -m "$1")/
key="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/microsoft sdks/windows/v8.0a/winsdk-netfx40tools"
mkdir -p "$key"
cat > "$key/values.xml" <<XML
<values>
<value name="InstallationFolder" type="string">$folder</value>
</values>
XML
echo "svcutil registered: $folder"
