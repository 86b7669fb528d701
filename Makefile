# Builds everything (make), runs the tests (make test), starts the host through the parent
# stand-in (make run, COLOUR=... for its background).
USER32 = $(CURDIR)/stubs/user32
WITH_USER32 = env LD_LIBRARY_PATH=$(USER32) LD_PRELOAD=$(USER32)/libuser32.so
XUNIT = $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
COLOUR = Black

all: $(USER32)/libuser32.so
	dotnet build tests/tests.csproj

$(USER32)/libuser32.so: stubs/user32/user32.c
	gcc -shared -fPIC -O2 -o $@ $< -lX11 -lrt

test: all
	xvfb-run -a $(WITH_USER32) mono $(XUNIT) build/tests.dll -noshadow -parallel none

run: all
	$(if $(DISPLAY),,xvfb-run -a) $(WITH_USER32) mono build/parent.exe build/achromehost.exe $(COLOUR)

.PHONY: all test run
