# Stand-ins of the Windows host, sourced by scripts/start (ROOT, RUN, SSPR_PORT_BASE and
# MONO_REGISTRY_PATH set): the runtime copy of the domain data (run/domain.txt, read and written by
# libwinstub.so through SSPR_DOMAIN_DATA), slapd on SSPR_PORT_BASE+1 in place of the domain
# controllers' directory, the Mono registry key the pages read, and run/env for scripts/test.
LDAP_PORT=$((SSPR_PORT_BASE + 1))
export SSPR_DOMAIN_DATA=$RUN/domain.txt
sed "s/@LDAP_PORT@/$LDAP_PORT/g" "$ROOT/stubs/domain.txt" > "$SSPR_DOMAIN_DATA"

# LDIF from the data: part=entries the domains and users (slapadd), part=groups the groups, added
# online so that the memberof overlay writes memberOf.
stub_ldif() {
    awk -F '\t' -v part="$1" '
    $1 == "domain" { dn[$2] = "dc=" $3; gsub(/\./, ",dc=", dn[$2]); split($3, label, ".")
        if (part == "entries" && !suffix++) { top = dn[$2]; sub(/^[^,]*,/, "", top); split(top, t, /[=,]/)
            printf "dn: %s\nobjectClass: domain\ndc: %s\n\n", top, t[2] }
        if (part == "entries") printf "dn: %s\nobjectClass: domain\ndc: %s\no: %s\n\n", dn[$2], label[1], $2 }
    $1 == "user" { n = split($6, w, " "); cn[$2 "\\" $3] = "cn=" $6 "," dn[$2]
        if (part == "entries") printf "dn: cn=%s,%s\nobjectClass: inetOrgPerson\ncn: %s\nsn: %s\nuid: %s\n\n", $6, dn[$2], $6, w[n], $3 }
    $1 == "group" && part == "groups" { printf "dn: cn=%s,%s\nobjectClass: groupOfNames\ncn: %s\n", $3, dn[$2], $3
        m = split($5, mem, ","); for (i = 1; i <= m; i++) printf "member: %s\n", cn[$2 "\\" mem[i]]; print "" }
    ' "$SSPR_DOMAIN_DATA"
}
for i in $(seq 1 50); do (echo > /dev/tcp/127.0.0.1/$LDAP_PORT) 2>/dev/null || break; sleep 0.1; done
rm -rf "$RUN/ldap" && mkdir -p "$RUN/ldap"
sed "s|@RUN@|$RUN|g" "$ROOT/stubs/slapd.conf" > "$RUN/slapd.conf"
stub_ldif entries | slapadd -q -f "$RUN/slapd.conf"
slapd -f "$RUN/slapd.conf" -h "ldap://127.0.0.1:$LDAP_PORT/"
for i in $(seq 1 50); do (echo > /dev/tcp/127.0.0.1/$LDAP_PORT) 2>/dev/null && break; sleep 0.1; done
stub_ldif groups | ldapadd -x -H "ldap://127.0.0.1:$LDAP_PORT" -D cn=admin,dc=example,dc=com -w secret >/dev/null

# HKLM\SOFTWARE\Dorvinor\SSPR\SSPRService in Mono's file registry (key folders are lower case).
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/software/dorvinor/sspr/ssprservice"
cat > "$MONO_REGISTRY_PATH/LocalMachine/software/dorvinor/sspr/ssprservice/values.xml" <<XML
<values>
<value name="Reset_ShowIntroduction" type="int">1</value>
<value name="Default_ResetDomain" type="string">CORP</value>
<value name="DisplayDomain" type="string">CORP</value>
</values>
XML

cat > "$RUN/env" <<ENV
export SSPR_PORT_BASE=$SSPR_PORT_BASE
export SSPR_DOMAIN_DATA=$SSPR_DOMAIN_DATA
export MONO_REGISTRY_PATH=$MONO_REGISTRY_PATH
ENV
