#!/usr/bin/env bash
# Builds the tests, then runs each test class in a process of its own: Windows Forms under Mono
# sends await continuations to the first thread that made a control, for the whole process, so
# the windows of one class would wait on the thread of a class before it.
set -u
cd "$(dirname "$0")/.."
dotnet build tests/CybeNo.Tests -v q -nologo || exit 1
status=0
for class in $(grep -ho '^public class [A-Za-z]*Tests' tests/CybeNo.Tests/*.cs | cut -d' ' -f3); do
    xvfb-run -a dotnet test tests/CybeNo.Tests --no-build --filter "FullyQualifiedName~$class." || status=1
done
exit $status
