#!/usr/bin/env bash
# Stand-in for a Windows PC that already has the .NET 6 Desktop Runtime x64 and the Visual C++ x64
# runtime. It writes the two HKEY_LOCAL_MACHINE keys that WindowsRequirementPlatform.Installed reads
# into Mono's registry (XML under /etc/mono/registry, key names lowercased), so Install requirements
# reports both present. Without it the launcher takes the real download path, which needs a network.
set -eu
reg=/etc/mono/registry/LocalMachine/software
desktop=$reg/dotnet/setup/installedversions/x64/sharedfx/microsoft.windowsdesktop.app
vc=$reg/microsoft/visualstudio/14.0/vc/runtimes/x64
mkdir -p "$desktop" "$vc"
echo '<values><value name="6.0.36" type="int">1</value></values>' > "$desktop/values.xml"
echo '<values><value name="Installed" type="int">1</value><value name="Version" type="string">v14.40.33816.00</value></values>' > "$vc/values.xml"
echo "Registered: .NET 6 Desktop Runtime 6.0.36 x64, Visual C++ runtime v14.40.33816.00 x64"
