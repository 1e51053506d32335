# Installs (when missing) and starts the local RabbitMQ broker with its stream plugin, waits for it,
# and exports the settings that point the code at it. Source it: . ./rabbitmq.sh
command -v rabbitmq-server >/dev/null || { apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y rabbitmq-server; }
rabbitmq-plugins --offline enable rabbitmq_stream >/dev/null
rabbitmqctl status >/dev/null 2>&1 || rabbitmq-server -detached
for i in $(seq 60); do rabbitmqctl await_startup >/dev/null 2>&1 && break; sleep 2; done
export HostNameRabbitMq=localhost UserNameRabbitMq=guest PasswordRabbitMq=guest
