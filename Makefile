# Builds the whole program and its stand-ins into out/; `make test` builds and runs the tests.
X = -lX11 -lXtst -lXfixes -lXi -lpthread
ENGINE = out/player/runtime/gpu/moonlight/Moonlight.exe out/player/runtime/gpu/moonlight-reuse/Moonlight.exe
LIBS = out/lib/libuser32.so out/lib/libkernel32.so out/lib/libdwmapi.so out/lib/libole32.so

all: player $(LIBS) $(ENGINE) out/server/SelteBexServer.exe setup

player:
	dotnet build SelteBexPlayer/SelteBexPlayer.csproj -v q -nologo

out/lib/lib%.so: stubs/win32/%.c
	mkdir -p out/lib && gcc -shared -fPIC -O2 -o $@ $< $(X)

$(ENGINE): stubs/engine/engine.c player
	mkdir -p $(dir $@) && gcc -O2 -o $@ $< -lX11

out/server/SelteBexServer.exe: stubs/server/SelteBexServer.cs
	mkdir -p out/server && mcs -out:$@ $< -r:System.Web.Extensions

out/workshop/SelteBex-Workshop: stubs/workshop/workshop.c
	mkdir -p out/workshop && gcc -O2 -o $@ $<

out/workshop/SelteBex-Workshop.exe: stubs/workshop/Starter.cs out/workshop/SelteBex-Workshop
	mcs -out:$@ $<

out/payload.zip: player $(ENGINE) out/workshop/SelteBex-Workshop.exe
	rm -f $@ && cd out/player && zip -qr ../payload.zip . -x '*.pdb' && cd ../workshop && zip -q ../payload.zip *

setup: out/payload.zip
	dotnet build MemberSetup/MemberSetup.csproj -v q -nologo

# a failing test prints its message; a test that hangs for 5 minutes aborts the run and is named, instead of holding CI
test: all
	xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test tests/SelteBex.Tests.csproj -v q -nologo --logger "console;verbosity=minimal" \
	  --blame-hang-timeout 5m --blame-hang-dump-type none

.PHONY: all player setup test
