# make test: builds the library, the stand-in and the tests, then runs every test under Xvfb.
# make example: builds and starts the example on the stand-in with two modules.
PACKAGES = $(shell dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')
XUNIT = $(PACKAGES)xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
export USBSTUB_MODULES ?= 2

.PHONY: test example
test:
	dotnet build tests
	xvfb-run -a mono $(XUNIT) tests/bin/Debug/net48/Tests.dll -noshadow

example:
	dotnet build example
	xvfb-run -a mono example/bin/Debug/net48/Example.exe
