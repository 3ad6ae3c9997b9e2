#!/usr/bin/env python3
"""Stand-in for Home Assistant's REST API, for machines where Home Assistant can't be had.

It answers only the calls that HaConnection makes: the API check, states, services, the
automation config, automation reload and turn_on, and the webhook endpoint. State lives in
memory and starts with a few entities and notify services.

    python3 stubs/homeassistant.py PORT TOKEN

listens on 127.0.0.1:PORT and accepts TOKEN as the long-lived access token.
"""
import json
import re
import sys
import threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

TOKEN = sys.argv[2]
lock = threading.Lock()
states = {}
for entity_id, state in [("input_boolean.alarm_light", "off"), ("input_boolean.away_mode", "off"),
                         ("binary_sensor.front_door", "off"), ("light.kitchen", "off"), ("sensor.outside_temperature", "21.5")]:
    states[entity_id] = {"entity_id": entity_id, "state": state, "attributes": {}}
services = {
    "notify": ["notify", "mobile_app_pixel_7", "mobile_app_ipad", "persistent_notification"],
    "persistent_notification": ["create", "dismiss"],
    "automation": ["reload", "turn_on", "turn_off", "trigger"],
    "input_boolean": ["turn_on", "turn_off", "toggle"],
}
configs = {}
notifications = []


def now():
    return datetime.now(timezone.utc).isoformat()


def as_list(value):
    return value if isinstance(value, list) else [] if value is None else [value]


def automation_entity(config_id):
    for state in states.values():
        if state["entity_id"].startswith("automation.") and state["attributes"].get("id") == config_id:
            return state
    return None


def reload_automations():
    for config_id, config in configs.items():
        alias = config.get("alias", config_id)
        state = automation_entity(config_id)
        if state is None:
            base = "automation." + (re.sub(r"[^a-z0-9]+", "_", alias.lower()).strip("_") or "automation")
            entity_id, n = base, 2
            while entity_id in states:
                entity_id, n = "%s_%d" % (base, n), n + 1
            state = states[entity_id] = {"entity_id": entity_id, "state": "on" if config.get("initial_state", True) else "off",
                                         "attributes": {"id": config_id, "last_triggered": None}}
        state["attributes"].update({"friendly_name": alias, "mode": config.get("mode", "single")})


def run_action(action, trigger_json):
    service = action.get("action") or action.get("service") or ""
    data = action.get("data", {})
    if service == "persistent_notification.create" or service.startswith("notify."):
        notifications.append({"service": service, "title": data.get("title"), "message": data.get("message"), "trigger": trigger_json})
        print("%s: %s" % (service, data.get("message")), flush=True)
    elif service.endswith(".turn_on"):
        for entity_id in as_list(action.get("target", {}).get("entity_id")):
            if entity_id in states:
                states[entity_id]["state"] = "on"


def fire_webhook(hook, trigger_json):
    for config_id, config in configs.items():
        state = automation_entity(config_id)
        if state is None or state["state"] != "on":
            continue
        triggers = as_list(config.get("triggers", config.get("trigger")))
        if any((t.get("trigger") or t.get("platform")) == "webhook" and t.get("webhook_id") == hook for t in triggers):
            state["attributes"]["last_triggered"] = now()
            for action in as_list(config.get("actions", config.get("action"))):
                run_action(action, trigger_json)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, value):
        body = json.dumps(value).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return json.loads(self.raw or b"{}")

    def authorized(self):
        if self.headers.get("Authorization") == "Bearer " + TOKEN:
            return True
        self.reply(401, {"message": "401: Unauthorized"})
        return False

    def do_GET(self):
        path = self.path.split("?")[0]
        if not self.authorized():
            return
        with lock:
            if path == "/api/":
                return self.reply(200, {"message": "API running."})
            if path == "/api/states":
                return self.reply(200, list(states.values()))
            if path.startswith("/api/states/"):
                state = states.get(path[len("/api/states/"):])
                return self.reply(200, state) if state else self.reply(404, {"message": "Entity not found."})
            if path == "/api/services":
                return self.reply(200, [{"domain": d, "services": {name: {} for name in names}} for d, names in services.items()])
            if path.startswith("/api/config/automation/config/"):
                config = configs.get(path[len("/api/config/automation/config/"):])
                return self.reply(200, config) if config else self.reply(404, {"message": "Resource not found"})
        self.reply(404, {"message": "Not found"})

    def do_POST(self):
        path = self.path.split("?")[0]
        # The whole body is read first, so a refused request leaves the kept-alive connection clean.
        self.raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if path.startswith("/api/webhook/"):
            try:
                trigger_json = self.body()
            except ValueError:
                trigger_json = {}
            with lock:
                fire_webhook(path[len("/api/webhook/"):], trigger_json)
            return self.reply(200, None)
        if not self.authorized():
            return
        try:
            data = self.body()
        except ValueError:
            return self.reply(400, {"message": "Invalid JSON specified."})
        with lock:
            if path.startswith("/api/config/automation/config/"):
                config_id = path[len("/api/config/automation/config/"):]
                # Like Home Assistant, the path names the id; a body's own "id" would replace it.
                configs[config_id] = dict({"id": config_id}, **data)
                return self.reply(200, {"result": "ok"})
            if path == "/api/services/automation/reload":
                reload_automations()
                return self.reply(200, [])
            if path == "/api/services/automation/turn_on":
                changed = [states[e] for e in as_list(data.get("entity_id")) if e in states]
                for state in changed:
                    state["state"] = "on"
                return self.reply(200, changed)
        self.reply(404, {"message": "Not found"})

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
