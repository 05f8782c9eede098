#!/bin/sh
# Lifeboat agent: makes backups on this server and hands them over, nothing else.
# Run as `sh -c '<this>' lifeboat-agent <request>` by a full account, or as the forced command of
# the backup-only key, where the request arrives in SSH_ORIGINAL_COMMAND.
# Answers: "OK ..." on success, "WARN <text>" for a result kept with a warning, "ERR <text>" and a
# non-zero exit on failure.
umask 077
set -f
if [ $# -eq 0 ] && [ -n "${SSH_ORIGINAL_COMMAND+x}" ]; then
    mode=agent
    set -- $SSH_ORIGINAL_COMMAND
else
    mode=shell
fi
L="$HOME/.lifeboat"
W="$L/work"

die() { echo "ERR $*"; exit 3; }
word() { case "$1" in ''|.*|*[!A-Za-z0-9._-]*) die "not a plain name: $1" ;; esac; }
unb64() { printf '%s' "$1" | base64 -d 2>/dev/null; }
has_text() { grep -q '[^[:space:]]' "$1" 2>/dev/null; }

# $1 token: the run's working folder, made on first use.
work() { word "$1"; w="$W/$1"; mkdir -p "$w" || die "could not make $w"; }

# $1 the file made: its name, size and SHA-256.
made() {
    size=$(wc -c < "$1" | tr -d ' ')
    sum=$(sha256sum "$1" 2>/dev/null || shasum -a 256 "$1" 2>/dev/null) || die "no sha256sum or shasum on the server"
    echo "OK ${1##*/} $size ${sum%% *}"
}

# Runs "$@" into gzip > $out; plain sh has no pipefail, so the program's code goes through a file.
pack() {
    { "$@" 2>"$w/err"; echo $? > "$w/rc"; } | gzip > "$out" || die "gzip could not write $out"
    rc=$(cat "$w/rc")
    [ "$rc" = "0" ] || { rm -f "$out"; die "$1 stopped with code $rc: $(tail -c 1500 "$w/err")"; }
}

# MySQL: the option file from standard input, used when it holds anything; only the [client] line
# and its user, password, host and port lines are kept.
mysql_in() {
    cnf="$w/my.cnf"
    awk '/^\[/ { c = ($0 == "[client]"); if (c) print; next } c && /^(user|password|host|port)=/' > "$cnf"
    myopt=""; has_text "$cnf" && myopt="--defaults-extra-file=$cnf"
}

# PostgreSQL: host, port, user and the pgpass-escaped password, one a line; the first three reach
# the tools through the environment, as values and never as options.
pg_in() {
    IFS= read -r host; IFS= read -r port; IFS= read -r user; IFS= read -r pass
    [ -n "$host" ] && export PGHOST="$host"
    [ -n "$port" ] && export PGPORT="$port"
    [ -n "$user" ] && export PGUSER="$user"
    PGPASSFILE="$w/pgpass"; export PGPASSFILE
    : > "$PGPASSFILE"
    [ -n "$pass" ] && printf '*:*:*:*:%s\n' "$pass" > "$PGPASSFILE"
}

req="$1"; [ $# -gt 0 ] && shift
case "$req" in
hello)
    echo "LIFEBOAT 1"
    echo "mode $mode"
    echo "user $(id -un)"
    sys=$( (. /etc/os-release 2>/dev/null && echo "$PRETTY_NAME") )
    echo "system ${sys:-$(uname -sr)}"
    for t in mysqldump mariadb-dump pg_dump tar gzip; do
        command -v "$t" >/dev/null 2>&1 && echo "tool $t"
    done
    mkdir -p "$L" 2>/dev/null
    free=$(df -Pk "$L" 2>/dev/null | awk 'NR==2 {print $4}')
    if [ -n "$free" ]; then echo "free $free"; fi
    ;;
clean-old)
    rm -rf "$W" && echo "OK cleaned"
    ;;
clean)
    word "$1"; rm -rf "$W/$1" && echo "OK cleaned"
    ;;
dump-mysql)
    work "$1"; word "$2"; db=$(unb64 "$3") || die "the database name could not be read"
    case "$db" in ''|-*) die "not a database name: $db" ;; esac
    D=$(command -v mariadb-dump || command -v mysqldump) || die "mysqldump is not installed on the server"
    mysql_in
    out="$w/$2.sql.gz"
    pack "$D" $myopt --single-transaction --routines --triggers --events --databases "$db"
    made "$out"
    ;;
dump-pg)
    work "$1"; word "$2"; db=$(unb64 "$3") || die "the database name could not be read"
    case "$db" in ''|-*) die "not a database name: $db" ;; esac
    command -v pg_dump >/dev/null 2>&1 || die "pg_dump is not installed on the server"
    pg_in
    out="$w/$2.sql.gz"
    pack pg_dump --no-password --no-owner --no-privileges -d "$db"
    made "$out"
    ;;
tar)
    work "$1"; word "$2"; p=$(unb64 "$3") || die "the folder could not be read"
    case "$p" in /*) ;; *) die "give the folder as a full path: $p" ;; esac
    case "/$p/" in */../*|*/./*) die "the folder's path may not hold . or ..: $p" ;; esac
    p=$(printf '%s' "$p" | sed 's#//*#/#g; s#/$##'); [ -n "$p" ] || p=/
    if [ -f "$L/allow" ]; then
        ok=""
        while IFS= read -r a; do
            [ -n "$a" ] || continue
            a=$(printf '%s' "$a" | sed 's#/*$##')
            case "$p" in "$a"|"$a"/*) ok=1 ;; esac
        done < "$L/allow"
        [ -n "$ok" ] || die "$p is not among the folders this key may pack"
    fi
    [ -d "$p" ] || die "there is no folder $p"
    grep -v '^[[:space:]]*$' > "$w/exclude"
    out="$w/$2.tar.gz"
    parent=${p%/*}; leaf=${p##*/}
    [ -n "$leaf" ] || { parent=/; leaf=.; }
    tar -czf "$out" -X "$w/exclude" -C "${parent:-/}" "$leaf" 2>"$w/err"
    rc=$?
    case "$rc" in
        0) ;;
        1) echo "WARN some files changed while they were packed: $(tail -c 300 "$w/err" | tr '\n' ' ')" ;;
        *) rm -f "$out"; die "tar stopped with code $rc: $(tail -c 1500 "$w/err")" ;;
    esac
    made "$out"
    ;;
fetch)
    # Standard output is the file's data, so the reason for a failure goes to standard error.
    die() { echo "$*" >&2; exit 3; }
    word "$1"; word "$2"
    f="$W/$1/$2"
    [ -f "$f" ] || die "there is no file $2 for this run"
    case "$3" in ''|*[!0-9]*) die "not an offset: $3" ;; esac
    tail -c +$(($3 + 1)) "$f"
    ;;
list-dbs)
    w=$(mktemp -d) || die "could not make a working folder"
    trap 'rm -rf "$w"' EXIT
    case "$1" in
    mysql)
        M=$(command -v mariadb || command -v mysql) || die "the mysql client is not installed on the server"
        mysql_in
        "$M" $myopt -N -B -e "SHOW DATABASES" || die "could not list the MySQL databases"
        ;;
    pg)
        pg_in
        psql --no-password -d postgres -At -c "SELECT datname FROM pg_database WHERE NOT datistemplate ORDER BY 1" \
            || die "could not list the PostgreSQL databases"
        ;;
    *) die "list-dbs takes mysql or pg" ;;
    esac
    ;;
*)
    echo "ERR Lifeboat's agent does not do that: $req"
    exit 2
    ;;
esac
