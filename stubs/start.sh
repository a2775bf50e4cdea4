#!/usr/bin/env bash
# Starts in the background what the agent needs on this machine, each with its output in
# stubs/run/: RabbitMQ, an SMTP server that keeps each mail in stubs/run/mail/new, and the
# stand-in of the seller chat, seller API and bot engine on https://localhost:5443, whose
# self-signed certificate is stubs/run/cert.pem (trust it with SSL_CERT_FILE).
# Installs the Debian packages first when they are missing.
set -e
cd "$(dirname "$0")"
mkdir -p run

if ! command -v rabbitmq-server >/dev/null || [ ! -d /usr/lib/python3/dist-packages/aiosmtpd ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq rabbitmq-server python3-aiosmtpd openssl curl >/dev/null
fi

if ! rabbitmqctl -q ping >/dev/null 2>&1; then
    rabbitmq-server -detached >run/rabbitmq.log 2>&1
fi

if ! (echo >/dev/tcp/localhost/2525) 2>/dev/null; then
    nohup /usr/bin/python3 -m aiosmtpd -n -l localhost:2525 -c aiosmtpd.handlers.Mailbox run/mail >run/smtp.log 2>&1 &
fi

if [ ! -f run/cert.pem ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost -keyout run/key.pem -out run/cert.pem 2>/dev/null
fi

if ! curl -so /dev/null --cacert run/cert.pem https://localhost:5443/; then
    dotnet build SellerChatStub -c Release -o run/stub -v q -nologo >run/stub-build.log
    nohup dotnet run/stub/SellerChatStub.dll --urls https://localhost:5443 \
        --Kestrel:Certificates:Default:Path="$PWD/run/cert.pem" \
        --Kestrel:Certificates:Default:KeyPath="$PWD/run/key.pem" >run/stub.log 2>&1 &
    for i in $(seq 60); do
        curl -so /dev/null --cacert run/cert.pem https://localhost:5443/ && break
        sleep 1
    done
fi

rabbitmqctl await_startup >/dev/null
echo "stubs ready: RabbitMQ, SMTP on localhost:2525, stand-in on https://localhost:5443"
