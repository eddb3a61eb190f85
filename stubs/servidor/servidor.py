# Faz as vezes do servidor do jogo (o que o launcher pede dele), servindo a
# pasta DADOS: jogo/ (arquivos do jogo), launcher/Selvavia.exe,
# ffmpeg/ffmpeg.exe, avisos.json; grava falhas.log.
# Uso: python3 servidor.py DADOS PORTA  (e ainda segura a porta 443)
import hashlib, os, re, shutil, socket, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

DADOS = os.path.abspath(sys.argv[1])
JOGO = os.path.join(DADOS, 'jogo')


def esc(t):
    return t.replace('\\', '\\\\').replace('"', '\\"')


def sha(arq):
    h = hashlib.sha256()
    with open(arq, 'rb') as f:
        for b in iter(lambda: f.read(1 << 20), b''):
            h.update(b)
    return h.hexdigest()


def manifesto():
    #refeito a cada pedido: reflete o que estiver em jogo/ agora
    nomes = []
    for raiz, _, arqs in os.walk(JOGO):
        nomes += [os.path.relpath(os.path.join(raiz, a), JOGO) for a in arqs]
    itens = []
    for n in sorted(nomes):
        a = os.path.join(JOGO, n)
        itens.append('{"caminho":"%s","tamanho":%d,"mtime":%d,"sha256":"%s"}' % (
            esc(n.replace(os.sep, '/')), os.path.getsize(a), int(os.path.getmtime(a)), sha(a)))
    return '{"arquivos":[' + ','.join(itens) + ']}'


class Pedido(BaseHTTPRequestHandler):
    def log_message(self, *a):
        pass

    def responder(self, codigo, corpo, tipo='application/json'):
        if isinstance(corpo, str):
            corpo = corpo.encode('utf-8')
        self.send_response(codigo)
        self.send_header('Content-Type', tipo)
        self.send_header('Content-Length', str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

    def arquivo(self, arq):
        if not os.path.isfile(arq):
            return self.responder(404, '{"erro":"arquivo nao encontrado"}')
        tam = os.path.getsize(arq)
        ini = 0
        m = re.fullmatch(r'bytes=(\d+)-', self.headers.get('Range', '').strip())
        #Range que nao cabe no arquivo: ignora e manda o arquivo inteiro
        if m and int(m.group(1)) < tam:
            ini = int(m.group(1))
            self.send_response(206)
            self.send_header('Content-Range', 'bytes %d-%d/%d' % (ini, tam - 1, tam))
        else:
            self.send_response(200)
        self.send_header('Content-Type', 'application/octet-stream')
        self.send_header('Content-Length', str(tam - ini))
        self.end_headers()
        with open(arq, 'rb') as f:
            f.seek(ini)
            shutil.copyfileobj(f, self.wfile, 1 << 20)  # aos pedacos: arquivo grande nao vai todo pra memoria

    def atender(self):
        rng = self.headers.get('Range')
        print(self.command, self.path + (' Range=' + rng if rng else ''), flush=True)
        u = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query, keep_blank_values=True).items()}
        p, post = u.path, self.command == 'POST'
        if p == '/download/manifesto' and not post:
            return self.responder(200, manifesto())
        if p == '/download/arquivo' and not post:
            arq = os.path.realpath(os.path.join(JOGO, q.get('caminho', '')))
            #nada fora de jogo/ (../ ou caminho absoluto)
            if not arq.startswith(os.path.realpath(JOGO) + os.sep):
                return self.responder(403, '{"erro":"caminho fora da pasta do jogo"}')
            return self.arquivo(arq)
        exe = os.path.join(DADOS, 'launcher', 'Selvavia.exe')
        if p == '/download/launcher_manifesto' and not post:
            if not os.path.isfile(exe):
                return self.responder(404, '{"erro":"sem launcher"}')
            return self.responder(200, '{"sha256":"%s"}' % sha(exe))
        if p == '/download/launcher_exe' and not post:
            return self.arquivo(exe)
        if p == '/download/ffmpeg' and not post:
            return self.arquivo(os.path.join(DADOS, 'ffmpeg', 'ffmpeg.exe'))
        if p == '/v1/Selvavia/falha_jogo' and post:
            corpo = self.rfile.read(int(self.headers.get('Content-Length') or 0))
            linha = corpo.decode('utf-8', 'replace').replace('\r', ' ').replace('\n', ' ')
            with open(os.path.join(DADOS, 'falhas.log'), 'a', encoding='utf-8') as f:
                f.write(q.get('oauth_access_token', '') + ' ' + linha + '\n')
            return self.responder(200, '{"ok":true}')
        if p == '/v1/Selvavia/avisos' and not post:
            av = os.path.join(DADOS, 'avisos.json')
            if not os.path.isfile(av):
                return self.responder(200, '{"avisos":[]}')
            with open(av, 'rb') as f:
                return self.responder(200, f.read())
        self.responder(404, '{"erro":"rota desconhecida: %s"}' % esc(p))

    do_GET = do_POST = atender


def porta443():
    #Conexao.PortaOk so confere se a 443 aceita conexao
    try:
        s = socket.socket()
        s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        s.bind(('127.0.0.1', 443))
        s.listen(16)
    except OSError as e:
        print('porta 443 indisponivel:', e, flush=True)
        return
    while True:
        s.accept()[0].close()


threading.Thread(target=porta443, daemon=True).start()
srv = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2])), Pedido)
print('servidor em http://127.0.0.1:%s servindo %s' % (sys.argv[2], DADOS), flush=True)
srv.serve_forever()
