# make test: builds the library, the stand-in and the tests, then runs every test under Xvfb.
PACKAGES = $(shell dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')
XUNIT = $(PACKAGES)xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

.PHONY: test
test:
	dotnet build tests
	xvfb-run -a mono $(XUNIT) tests/bin/Debug/net48/Tests.dll
