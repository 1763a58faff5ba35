# `make` builds the preload library stubs/winpaths and the solution; `make test` also runs the tests
# under Mono, with MONO_IOMAP=all and the library preloaded (README.md).
WINPATHS := $(CURDIR)/stubs/winpaths/winpaths.so

build: $(WINPATHS)
	dotnet build AutomaticUSBBackup.slnx

test: build
	MONO_IOMAP=all LD_PRELOAD=$(WINPATHS) dotnet test AutomaticUSBBackup.slnx --no-build

$(WINPATHS): stubs/winpaths/winpaths.c
	gcc -shared -fPIC -O2 -Wall -o $@ $< -ldl

.PHONY: build test
