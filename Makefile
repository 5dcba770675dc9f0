# Builds the native stand-ins and every assembly, runs the tests, starts the programs.
# Assemblies run under Mono; windows open under xvfb-run when there is no display.
DOTNET ?= dotnet
MONO ?= mono
CC ?= gcc
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
XUNIT = $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
NATIVE = bin/native
STUB = stubs/tmserver
CFLAGS_STUB = -O2 -Wall -Wno-unused-parameter -Wno-format-truncation -shared -fPIC

# The folder that plays the TM server (see README).
TMSTUB_ROOT ?= $(CURDIR)/bin/tmserver
export TMSTUB_ROOT

SHELL = /bin/bash

# Windows need a display: xvfb-run gives one where there is none.
GUI = $(if $(DISPLAY),,xvfb-run -a)

.PHONY: all build native server test run run-offline example-tms example-winforms clean

all: build

native: $(NATIVE)/libtmconn.so $(NATIVE)/libcfshare.so

$(NATIVE)/libtmconn.so: $(STUB)/tmconn.c $(STUB)/common.c $(STUB)/tmstub.h
	mkdir -p $(NATIVE)
	$(CC) $(CFLAGS_STUB) -o $@ $(STUB)/tmconn.c $(STUB)/common.c

$(NATIVE)/libcfshare.so: $(STUB)/cfshare.c $(STUB)/common.c $(STUB)/tmstub.h
	mkdir -p $(NATIVE)
	$(CC) $(CFLAGS_STUB) -o $@ $(STUB)/cfshare.c $(STUB)/common.c -lz

# The default server folder, laid out once from the seed; later changes to it are kept.
server:
	mkdir -p "$(TMSTUB_ROOT)"
	cp -rn $(STUB)/seed/. "$(TMSTUB_ROOT)/"

build: native
	$(DOTNET) build TallaNix.sln -nologo -v q

# TallaNix builds its paths with '\'; Mono reads them as '/' with this setting.
export MONO_IOMAP = all

# Fails when a test fails; the last line counts them as "N passed, N failed".
test: build
	$(GUI) $(MONO) $(XUNIT) bin/Tests/Tests.dll -parallel none -noshadow | tee bin/test-output.txt; \
	rc=$${PIPESTATUS[0]}; \
	sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' bin/test-output.txt | \
	  while read t e f k; do echo "xunit: $$((t-e-f-k)) passed, $$((e+f)) failed, $$k skipped"; done; \
	exit $$rc

# TallaNix online, against the stand-in's default server folder.
run: build server
	$(GUI) $(MONO) bin/TallaNix/TallaNix.exe --server=localhost --tms=TMS --connection=stand-in

# TallaNix offline: every file in its data folder.
run-offline: build
	$(GUI) $(MONO) bin/TallaNix/TallaNix.exe --offline

example-tms: build server
	$(MONO) bin/TmsClientExample/TmsClientExample.exe

example-winforms: build
	$(GUI) $(MONO) bin/WinFormsExample/WinFormsExample.exe

clean:
	rm -rf bin */obj */*/obj
