#!/bin/sh
# Stands in for the xUnit console in tests: writes a known NUnit report to the path after /nunit.
while [ "$1" != "/nunit" ]; do shift; done
cat > "$2" <<'REPORT'
<test-results><test-suite><results>
<test-case name="A.Pass" executed="True" success="True" time="0.0125" />
<test-case name="A.Fail" executed="True" success="False" time="1.5"><failure><message>boom</message><stack-trace>at A</stack-trace></failure></test-case>
<test-case name="A.Skip" executed="False" success="False" />
</results></test-suite></test-results>
REPORT
exit 1
