#!/usr/bin/env python3
"""Stand-in for the outside servers LlmHelper calls: OpenAI, Perplexity, Ollama and Azure Speech.

Not the real services. One local server on 127.0.0.1 that answers each request from its own content:
- as an HTTPS proxy it answers CONNECT to api.openai.com, api.perplexity.ai and REGION.tts.speech.microsoft.com
  itself, terminating TLS with a certificate signed by a throwaway CA made with openssl at start;
- as plain http it is the Ollama endpoint (OLLAMA_URL).
Speech is synthesized for real with espeak-ng (SSML mode) and converted by sox to raw 24 kHz 16-bit mono PCM.

usage: server.py STATE_DIR   -- writes STATE_DIR/ca.pem, then STATE_DIR/port once it listens.
Setting: STUB_OLLAMA_MODELS, the comma-separated models the Ollama endpoint reports (default "llama3.2,llava").
"""
import datetime, http.server, json, os, re, socketserver, ssl, subprocess, sys, time, uuid

STATE = sys.argv[1]
HOSTS = ["api.openai.com", "api.perplexity.ai", "*.tts.speech.microsoft.com"]
OLLAMA_MODELS = [m.strip() for m in os.environ.get("STUB_OLLAMA_MODELS", "llama3.2,llava").split(",") if m.strip()]
JOBS = {}  # deep-research jobs: id -> request and poll count


def make_certificates():
    ca, key, cert = (os.path.join(STATE, n) for n in ("ca.pem", "host.key", "host.pem"))
    run = lambda *a: subprocess.run(["openssl", *a], check=True, capture_output=True)
    run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=LlmHelper stand-in CA",
        "-keyout", os.path.join(STATE, "ca.key"), "-out", ca,
        "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign")
    run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=" + HOSTS[0],
        "-CA", ca, "-CAkey", os.path.join(STATE, "ca.key"), "-keyout", key, "-out", cert,
        "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS),
        "-addext", "basicConstraints=CA:FALSE", "-addext", "extendedKeyUsage=serverAuth")
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    return context


def tokens(text):
    return len(re.findall(r"\w+|[^\w\s]", text or ""))


def words(text):
    return re.findall(r"[A-Za-z0-9']+", text or "")


def text_of(content):
    """A message's text, and how many non-text parts (attachments) came with it."""
    if isinstance(content, str):
        return content, 0
    parts = content or []
    return " ".join(p.get("text", "") for p in parts if p.get("type") == "text"), sum(p.get("type") != "text" for p in parts)


def reply(model, messages):
    """The answer to the last user message: it is quoted and its words counted."""
    users = [m for m in messages if m.get("role") == "user"]
    text, attachments = text_of(users[-1]["content"] if users else "")
    answer = f'{model} read {len(words(text))} words: "{text}".'
    if attachments:
        answer += f" {attachments} attachment(s) came with it."
    if len(messages) > 1:
        answer += f" {len(messages) - 1} earlier turn(s) were taken into account."
    return answer, sum(tokens(text_of(m.get("content"))[0]) for m in messages)


def sources(query, count):
    """Search results made from the query's words."""
    today = datetime.date.today().isoformat()
    return [{"title": f"{w.capitalize()}: an overview", "url": f"https://example.org/wiki/{w.lower()}",
             "snippet": f'What "{w}" means in "{query}".', "date": today}
            for w in dict.fromkeys(w for w in words(query) if len(w) > 3)][:count]


def espeak_voices():
    lines = subprocess.run(["espeak-ng", "--voices"], capture_output=True, text=True, check=True).stdout.splitlines()[1:]
    voices = []
    for line in lines:
        cols = line.split()
        if len(cols) >= 4:
            voices.append({"ShortName": cols[1], "DisplayName": cols[3].replace("_", " "), "Locale": cols[1],
                           "Gender": "Female" if cols[2].endswith("F") else "Male", "StyleList": []})
    return voices


def synthesize(ssml):
    """SSML to raw 24 kHz 16-bit mono PCM: the voice name is mapped to an espeak-ng voice of the same locale."""
    known = {v["ShortName"] for v in espeak_voices()}

    def voice(match):
        name = match.group(1).lower()
        locale = "-".join(name.split("-")[:2])
        return f'<voice name="{name if name in known else locale if locale in known else name.split("-")[0]}">'
    ssml = re.sub(r'<voice name="([^"]*)">', voice, ssml)
    wav = subprocess.run(["espeak-ng", "-m", "--stdout", ssml], capture_output=True, check=True).stdout
    return subprocess.run(["sox", "-t", "wav", "-", "-t", "raw", "-r", "24000", "-b", "16", "-e", "signed-integer", "-c", "1", "-"],
                          input=wav, capture_output=True, check=True).stdout


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = socketserver._SocketWriter(self.connection)

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while size := int(self.rfile.readline().split(b";")[0], 16):
                data += self.rfile.read(size)
                self.rfile.readline()
            self.rfile.readline()
            return data
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def send(self, status, payload, content_type="application/json"):
        data = payload if isinstance(payload, bytes) else json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def route(self):
        host = self.headers.get("Host", "").split(":")[0]
        raw = self.body()
        request = json.loads(raw) if raw.startswith(b"{") else {}
        path = self.path.split("?")[0]
        if host.endswith(".tts.speech.microsoft.com"):
            if not self.headers.get("Ocp-Apim-Subscription-Key"):
                return self.send(401, {"error": {"code": "401", "message": "Access denied: no subscription key."}})
            return self.azure(path, raw)
        if host in ("api.openai.com", "api.perplexity.ai"):
            if not self.headers.get("Authorization", "").removeprefix("Bearer ").strip():
                return self.send(401, {"error": {"message": "No API key provided.", "type": "invalid_request_error"}})
            return self.openai(path, request) if host == "api.openai.com" else self.perplexity(path, request)
        return self.ollama(path, request)

    def openai(self, path, request):
        if path == "/v1/chat/completions":
            answer, prompt_tokens = reply(request["model"], request["messages"])
            return self.send(200, {
                "id": "chatcmpl-" + uuid.uuid4().hex, "object": "chat.completion", "created": int(time.time()),
                "model": request["model"], "service_tier": request.get("service_tier", "default"),
                "choices": [{"index": 0, "message": {"role": "assistant", "content": answer, "refusal": None},
                             "logprobs": None, "finish_reason": "stop"}],
                "usage": {"prompt_tokens": prompt_tokens, "completion_tokens": tokens(answer),
                          "total_tokens": prompt_tokens + tokens(answer)}})
        if path == "/v1/responses":
            choice = request.get("tool_choice", "auto")
            if choice not in ("none", "auto", "required") and not (isinstance(choice, dict) and "type" in choice):
                return self.send(400, {"error": {"message": "Invalid value for 'tool_choice'.", "type": "invalid_request_error", "param": "tool_choice"}})
            job = "resp_" + uuid.uuid4().hex
            JOBS[job] = {"request": request, "polls": 0}
            return self.send(200, {"id": job, "object": "response", "status": "queued", "background": True,
                                   "model": request["model"], "created_at": int(time.time())})
        job = JOBS.get(path.removeprefix("/v1/responses/"))
        if job is None:
            return self.send(404, {"error": {"message": f"No such path or response: {path}"}})
        job["polls"] += 1
        request, job_id = job["request"], path.rsplit("/", 1)[1]
        if job["polls"] < 2:
            return self.send(200, {"id": job_id, "status": "in_progress", "model": request["model"], "output": []})
        found = sources(request["input"], 3)
        report = f'Research report on "{request["input"]}" from {len(found)} sources: ' + "; ".join(s["url"] for s in found)
        return self.send(200, {
            "id": job_id, "status": "completed", "background": True, "model": request["model"],
            "output": [{"type": "web_search_call", "id": "ws_1", "status": "completed"},
                       {"type": "message", "id": "msg_1", "content": [{"type": "output_text", "text": report}]}],
            "usage": {"input_tokens": tokens(request["input"]), "output_tokens": tokens(report)}})

    def perplexity(self, path, request):
        if path == "/chat/completions":
            answer, prompt_tokens = reply(request["model"], request["messages"])
            found = [] if request.get("disable_search") else sources(text_of(request["messages"][-1]["content"])[0], 3)
            answer += "".join(f" [{i}]" for i in range(1, len(found) + 1))
            return self.send(200, {"id": uuid.uuid4().hex, "model": request["model"], "citations": [s["url"] for s in found],
                                   "choices": [{"index": 0, "message": {"role": "assistant", "content": answer}}],
                                   "usage": {"prompt_tokens": prompt_tokens, "completion_tokens": tokens(answer)}})
        if path == "/v1/agent":
            turns = request["input"] if isinstance(request["input"], list) else [{"role": "user", "content": request["input"]}]
            answer, input_tokens = reply(request.get("preset") or request.get("model"), turns)
            found = [] if "model" in request else sources(turns[-1]["content"], 3)
            output = [{"type": "search_results", "results": [dict(s, id=i) for i, s in enumerate(found, 1)]}] if found else []
            output.append({"type": "message", "role": "assistant", "content": [{"type": "output_text", "text": answer}]})
            cost = round((input_tokens + tokens(answer)) * 0.000002 + 0.005 * bool(found), 6)
            return self.send(200, {"id": uuid.uuid4().hex, "status": "completed", "model": request.get("preset") or request["model"],
                                   "output": output, "usage": {"input_tokens": input_tokens, "output_tokens": tokens(answer),
                                                               "cost": {"total_cost": cost}}})
        if path == "/search":
            return self.send(200, {"id": uuid.uuid4().hex, "results": sources(request["query"], request.get("max_results", 10))})
        return self.send(404, {"error": {"message": f"No such path: {path}"}})

    def ollama(self, path, request):
        if path == "/api/tags":
            return self.send(200, {"models": [{"name": m, "model": m} for m in OLLAMA_MODELS]})
        model = request.get("name") or request.get("model")
        if model not in OLLAMA_MODELS:
            return self.send(404, {"error": f"model '{model}' not found"})
        if path == "/api/show":
            vision = any(k in model for k in ("llava", "vision"))
            return self.send(200, {"capabilities": ["completion", "tools"] + ["vision"] * vision})
        if path == "/api/chat":
            answer, prompt_tokens = reply(model, request["messages"])
            images = sum(len(m.get("images") or []) for m in request["messages"])
            if images:
                answer += f" {images} image(s) came with it."
            if request.get("format") == "json":
                text = text_of(request["messages"][-1]["content"])[0]
                answer = json.dumps({"model": model, "words": len(words(text)), "answer": answer})
            return self.send(200, {"model": model, "message": {"role": "assistant", "content": answer}, "done": True,
                                   "prompt_eval_count": prompt_tokens, "eval_count": tokens(answer)})
        return self.send(404, {"error": f"no such path: {path}"})

    def azure(self, path, raw):
        if path == "/cognitiveservices/voices/list":
            return self.send(200, espeak_voices())
        if path == "/cognitiveservices/v1":
            if self.headers.get("X-Microsoft-OutputFormat") != "raw-24khz-16bit-mono-pcm":
                return self.send(400, {"error": "only raw-24khz-16bit-mono-pcm is offered here"})
            return self.send(200, synthesize(raw.decode()), "application/octet-stream")
        return self.send(404, {"error": f"no such path: {path}"})


server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
server.tls = make_certificates()
with open(os.path.join(STATE, "port.tmp"), "w") as f:
    f.write(str(server.server_address[1]))
os.rename(os.path.join(STATE, "port.tmp"), os.path.join(STATE, "port"))
server.serve_forever()
