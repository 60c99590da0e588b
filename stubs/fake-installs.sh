#!/bin/sh
# Stand-in for the five graphics applications, which are host programs and are not rebuilt here.
# Usage: stubs/fake-installs.sh DIR
# Lays out an empty install folder of each under DIR/apps, registers them through Mono's registry
# (LocalMachine under $MONO_REGISTRY_PATH, as 64-bit installs), fills the build root DIR/build/Tools
# with the files each package looks for, and stores DIR/build as the build root (CurrentUser under
# $HOME/.mono/registry).
set -e
dir=$(mkdir -p "$1" && cd "$1" && pwd)
apps=$dir/apps
tools=$dir/build/Tools

for file in photoshop/plugins/CryTIFPlugin_1.2_64.8bi 3dsmax/plugins/CryExport15.0_64.dlu \
    maxscript/CryTools.ms CryMaxTools/LoadCryMaxTools.ms maya/plugins/MayaCryExport22012_64.mll \
    melScript/shelf_Vellazo.mel melScript/icons/vellazo.xpm CryMayaTools/userSetup.mel \
    CryMayaTools/vellazoSetup.mel MayaLiveSync/LiveSync.py MayaLiveSync/lib/sync.py \
    motionbuilder/plugins/MBCryExport2014_64.dll xNormal_3_17_5_CryMesh_64.dll xNormal_3_17_5_CryTIFF_64.dll; do
    mkdir -p "$tools/$(dirname "$file")"
    echo "// $file from the fake build" > "$tools/$file"
done
mkdir -p "$apps/Photoshop" "$apps/3dsMax" "$apps/Maya" "$apps/MotionBuilder" "$apps/xNormal/x64/plugins"

# Mono's registry lowercases key names, so xNormal's key is its bare version.
script=$(mktemp)
cat > "$script" <<REG
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Wow6432Node");
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Adobe\Photoshop\60.0").SetValue("ApplicationPath", "$apps/Photoshop");
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Autodesk\3dsMax\15.0\MAX-1:409").SetValue("Installdir", "$apps/3dsMax");
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Autodesk\Maya\2012\Setup\InstallPath").SetValue("MAYA_INSTALL_LOCATION", "$apps/Maya");
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Autodesk\MotionBuilder\2014").SetValue("InstallPath", "$apps/MotionBuilder");
Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Example Vendor\3.17.5").SetValue("InstallLocation", "$apps/xNormal");
Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Vellazo\Settings").SetValue("ENG_RootPath", "$dir/build");
REG
csharp "$script" > /dev/null
rm -f "$script"
