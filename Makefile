# Builds the library, the stand-in for luca.dll and the tests with Debian's Mono toolchain.
MCS = mcs -sdk:4.8
FORMS = -r:System.Windows.Forms.dll -r:System.Drawing.dll
NUNIT = /usr/lib/cli/nunit.framework-2.6.3/nunit.framework.dll
SOURCES = $(wildcard src/CoreLUCA/*.cs src/LUCA/*.cs)

all: bin/CoreLUCA.dll bin/libluca.so bin/LucaExample.exe

bin/CoreLUCA.VportCtrl.resources: src/CoreLUCA/VportCtrl.resx src/CoreLUCA/luca.ico
	mkdir -p bin
	resgen -usesourcepath $< $@

bin/CoreLUCA.dll: $(SOURCES) bin/CoreLUCA.VportCtrl.resources src/CoreLUCA/luca.ico
	$(MCS) -target:library -out:$@ $(FORMS) -resource:bin/CoreLUCA.VportCtrl.resources \
		-resource:src/CoreLUCA/luca.ico,CoreLUCA.luca.ico $(SOURCES)

# Built not to be unloaded: its watcher thread runs in it until the process ends.
bin/libluca.so: stubs/luca/luca.c
	mkdir -p bin
	gcc -shared -fPIC -pthread -O2 -Wall -Wl,-z,nodelete -o $@ $<

bin/LucaExample.exe: $(wildcard example/*.cs) bin/CoreLUCA.dll
	$(MCS) -target:winexe -out:$@ $(FORMS) -r:bin/CoreLUCA.dll $(wildcard example/*.cs)

bin/CoreLUCA.Tests.dll: $(wildcard tests/*.cs) bin/CoreLUCA.dll
	$(MCS) -target:library -out:$@ $(FORMS) -r:bin/CoreLUCA.dll -r:$(NUNIT) $(wildcard tests/*.cs)

test: all bin/CoreLUCA.Tests.dll
	MONO_IOMAP=all xvfb-run -a nunit-console -nologo -noshadow -noresult bin/CoreLUCA.Tests.dll

run: all
	MONO_IOMAP=all mono bin/LucaExample.exe $(LINK)

.PHONY: all test run
