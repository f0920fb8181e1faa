# Sourced by test.sh and start.sh from the project folder (not a stand-in): builds the native stand-ins into
# stubs/lib, writes there a copy of Mono's config without its kernel32.dll map (which would keep libkernel32.so from
# being loaded), and puts stubs/ on PATH, stubs/lib on LD_LIBRARY_PATH and that copy in MONO_CONFIG.
mkdir -p stubs/lib
gcc -shared -fPIC -O2 -o stubs/lib/libuser32.so stubs/native.c
gcc -shared -fPIC -O2 -o stubs/lib/libwintrust.so stubs/native.c
gcc -shared -fPIC -O2 -o stubs/lib/libkernel32.so stubs/kernel32.c
sed '/i:kernel32.dll/,/<\/dllmap>/d' /etc/mono/config > stubs/lib/mono-config
export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/stubs/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_CONFIG="$PWD/stubs/lib/mono-config"
