#!/usr/bin/env python3
"""Stand-in for the outside servers that the portal jobs talk to; none of them can be reached here.

It is an HTTP proxy on 127.0.0.1 that answers as those hosts itself (the program is pointed at it
with http_proxy/https_proxy): the Receita Federal company-registry portal (captcha form, then
lookup), the ReceitaWS service, the national NF-e and CT-e portals (summary query, download link,
XML download with a client certificate) and SEFAZ's DF-e distribution web service. For https it
completes CONNECT with TLS, with a certificate for the host issued by the test CA it is given, and
asks for a client certificate issued by that CA. Its data (company register, documents by access
key) is read from the folder given with --dados. Nothing is forwarded anywhere.

    python3 servidor.py --ca ca.pem --ca-chave ca.key [--porta 8088] [--dados DIR]

prints "porta N" once it listens.
"""
import argparse
import base64
import gzip
import html
import http.server
import json
import os
import random
import re
import secrets
import socketserver
import ssl
import string
import subprocess
import sys
import tempfile
import threading
import urllib.parse
import xml.etree.ElementTree as ET

RECEITA = "www.receita.fazenda.gov.br"
RECEITAWS = "receitaws.com.br"
BASE_CNPJ = "/pessoajuridica/cnpj/cnpjreva/"
CNPJ_OID = bytes.fromhex("0605604C010303")
CPF_OID = bytes.fromhex("0605604C010301")
NS_NFE = "http://www.portalfiscal.inf.br/nfe"
CANCELADA = "Situação Atual: CANCELADA (Ambiente de autorização: produção)"

# What differs between the NF-e and the CT-e portal.
PORTAIS = {
    "www.nfe.fazenda.gov.br": {
        "modelo": "55", "token": "g-recaptcha-response", "conteudo": "7PhJ gAVw2g=",
        "nao_autorizado": "O CNPJ ou CPF do certificado não está autorizado a realizar consulta completa aos dados da NF-e.",
    },
    "www.cte.fazenda.gov.br": {
        "modelo": "57", "token": "h-captcha-response", "conteudo": "cktLvUUKqh0=",
        "nao_autorizado": "O CNPJ ou CPF do certificado não está autorizado a acessar informações do documento.",
    },
}

trava = threading.Lock()
sessoes = {}        # session cookie -> {"captcha": text or None, "chave": access key or None}
desafios = set()    # captcha answers issued by a portal's captcha image and not yet spent on a found document
downloads = {}      # download token -> access key


def texto_captcha():
    return "".join(random.choice(string.ascii_uppercase + string.digits) for _ in range(6))


def imagem_captcha(texto):
    """An SVG image with the captcha's text drawn in it."""
    return ('<svg xmlns="http://www.w3.org/2000/svg" width="180" height="50">'
            '<rect width="180" height="50" fill="#eee"/>'
            '<text x="15" y="35" font-family="monospace" font-size="28" fill="#333">%s</text></svg>' % texto).encode()


def cnpj_valido(cnpj):
    if not re.fullmatch(r"\d{14}", cnpj) or len(set(cnpj)) == 1:
        return False
    for tamanho in (12, 13):
        pesos = list(range(tamanho - 7, 1, -1)) + list(range(9, 1, -1))
        resto = sum(int(d) * p for d, p in zip(cnpj[:tamanho], pesos)) % 11
        if int(cnpj[tamanho]) != (0 if resto < 2 else 11 - resto):
            return False
    return True


def valor_der(der, oid):
    """The OCTET STRING value of an ICP-Brasil otherName in a certificate's DER, or None."""
    i = der.find(oid)
    if i < 0:
        return None
    i += len(oid)
    if der[i] != 0xA0:
        return None
    i += 2 if der[i + 1] < 0x80 else 2 + (der[i + 1] & 0x7F)
    if der[i] != 0x04:
        return None
    tamanho = der[i + 1]
    return der[i + 2:i + 2 + tamanho].decode("latin-1")


class Dados:
    def __init__(self, pasta):
        self.pasta = pasta
        with open(os.path.join(pasta, "empresas.json"), encoding="utf-8") as arquivo:
            self.empresas = {e["cnpj"]: e for e in json.load(arquivo)}

    def documento(self, chave):
        """(XML text, cancelled) of the document with this access key, or None."""
        if not re.fullmatch(r"\d{44}", chave):
            return None
        caminho = os.path.join(self.pasta, "documentos", chave + ".xml")
        if not os.path.exists(caminho):
            return None
        with open(caminho, encoding="utf-8") as arquivo:
            xml = arquivo.read()
        return xml, os.path.exists(os.path.join(self.pasta, "documentos", chave + "-cancelamento.xml"))

    def documentos(self):
        pasta = os.path.join(self.pasta, "documentos")
        for nome in sorted(os.listdir(pasta)):
            if re.fullmatch(r"\d{44}\.xml", nome):
                yield nome[:44], self.documento(nome[:44])[0]


def cnpjs_do_documento(xml):
    return set(re.findall(r"<(?:CNPJ|CPF)>(\d+)</(?:CNPJ|CPF)>", xml))


def cnpj_destinatario(xml):
    raiz = ET.fromstring(xml)
    for no in raiz.iter():
        if no.tag.endswith("}dest") or no.tag == "dest":
            for filho in no:
                if filho.tag.split("}")[-1] in ("CNPJ", "CPF"):
                    return filho.text
    return None


class Certificados:
    """Server certificates by host name, issued by the test CA."""

    def __init__(self, ca, ca_chave):
        self.ca, self.ca_chave = ca, ca_chave
        self.pasta = tempfile.mkdtemp(prefix="portais-")
        self.chave = os.path.join(self.pasta, "servidor.key")
        subprocess.run(["openssl", "genrsa", "-out", self.chave, "2048"], check=True, capture_output=True)
        self.contextos = {}

    def contexto(self, host):
        with trava:
            if host not in self.contextos:
                base = os.path.join(self.pasta, host)
                with open(base + ".cnf", "w") as arquivo:
                    arquivo.write("subjectAltName = DNS:%s\nextendedKeyUsage = serverAuth\n" % host)
                subprocess.run(["openssl", "req", "-new", "-key", self.chave, "-subj", "/CN=" + host, "-out", base + ".csr"],
                               check=True, capture_output=True)
                subprocess.run(["openssl", "x509", "-req", "-in", base + ".csr", "-CA", self.ca, "-CAkey", self.ca_chave,
                                "-set_serial", str(random.getrandbits(63)), "-days", "30", "-extfile", base + ".cnf",
                                "-out", base + ".pem"], check=True, capture_output=True)
                contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
                contexto.load_cert_chain(base + ".pem", self.chave)
                contexto.load_verify_locations(self.ca)
                contexto.verify_mode = ssl.CERT_OPTIONAL
                self.contextos[host] = contexto
            return self.contextos[host]


class Atendente(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    host_tls = None
    certificado_cliente = None

    def log_message(self, formato, *args):
        sys.stderr.write("portais: " + (formato % args) + "\n")

    # ----- proxy -----
    def do_CONNECT(self):
        host = self.path.split(":")[0]
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        tls = self.server.certificados.contexto(host).wrap_socket(self.connection, server_side=True)
        self.connection = tls
        self.rfile = tls.makefile("rb")
        self.wfile = tls.makefile("wb")
        self.host_tls = host
        self.certificado_cliente = tls.getpeercert(binary_form=True)
        self.close_connection = False

    def do_GET(self):
        self.atender("GET")

    def do_POST(self):
        self.atender("POST")

    def atender(self, metodo):
        if self.host_tls:
            host, caminho = self.host_tls, self.path
        else:
            url = urllib.parse.urlsplit(self.path)
            host, caminho = url.hostname, url.path + ("?" + url.query if url.query else "")
        tamanho = int(self.headers.get("Content-Length") or 0)
        self.corpo = self.rfile.read(tamanho) if tamanho else b""
        self.cookies = dict(p.strip().split("=", 1) for p in (self.headers.get("Cookie") or "").split(";") if "=" in p)
        rota = urllib.parse.urlsplit(caminho)
        self.consulta = urllib.parse.parse_qs(rota.query)
        self.formulario = urllib.parse.parse_qs(self.corpo.decode("utf-8", "replace"), keep_blank_values=True) if metodo == "POST" else {}
        try:
            if host == RECEITA and rota.path.startswith(BASE_CNPJ):
                self.receita(metodo, rota.path[len(BASE_CNPJ):])
            elif host == RECEITAWS and rota.path.startswith("/v1/cnpj/"):
                self.receitaws(rota.path[len("/v1/cnpj/"):])
            elif host in PORTAIS and rota.path.startswith("/portal/"):
                self.portal(PORTAIS[host], host, metodo, rota.path[len("/portal/"):])
            elif rota.path.endswith("NFeDistribuicaoDFe.asmx") and metodo == "POST" and self.host_tls:
                self.distribuicao()
            else:
                self.responder(404, "text/plain", b"Not found")
        except Exception as erro:  # keeps the stand-in serving after a bad request
            self.responder(500, "text/plain", str(erro).encode())

    def responder(self, status, tipo, corpo, cabecalhos=()):
        self.send_response(status)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(corpo)))
        for nome, valor in cabecalhos:
            self.send_header(nome, valor)
        # One request a connection.
        self.send_header("Connection", "close")
        self.close_connection = True
        self.end_headers()
        self.wfile.write(corpo)
        self.wfile.flush()

    def pagina(self, corpo, charset="utf-8", cabecalhos=()):
        texto = "<html><head><meta charset=\"%s\"></head><body>%s</body></html>" % (charset, corpo)
        self.responder(200, "text/html; charset=" + charset, texto.encode(charset), cabecalhos)

    def sessao(self, nome):
        """The session named by the cookie, or a new one whose cookie goes with the reply."""
        with trava:
            chave = self.cookies.get(nome)
            if chave in sessoes:
                return sessoes[chave], ()
            chave = secrets.token_hex(12)
            sessoes[chave] = {"captcha": None, "chave": None}
            return sessoes[chave], (("Set-Cookie", "%s=%s; path=/; HttpOnly" % (nome, chave)),)

    def campo(self, nome):
        return (self.formulario.get(nome) or [""])[0]

    # ----- Receita Federal: company registry portal -----
    def receita(self, metodo, pagina):
        sessao, cookie = self.sessao("ASPSESSIONIDCNPJ")
        if pagina == "cnpjreva_solicitacao2.asp":
            self.pagina(
                '<form id="theForm" method="post" action="valida.asp">'
                '<input type="hidden" name="origem" value="comprovante">'
                '<input type="text" name="cnpj" maxlength="18">'
                '<div id="imgCaptcha"><img src="captcha/gerarCaptcha.asp" alt="captcha"></div>'
                '<input type="text" name="txtTexto_captcha_serpro_gov_br">'
                '<input type="hidden" name="search_type" value="cnpj">'
                '<input type="submit" name="submit1" value="Consultar"><input type="reset" value="Limpar">'
                '</form>', "iso-8859-1", cookie)
        elif pagina == "captcha/gerarCaptcha.asp":
            with trava:
                sessao["captcha"] = texto_captcha()
            self.responder(200, "image/svg+xml", imagem_captcha(sessao["captcha"]), cookie)
        elif pagina == "valida.asp" and metodo == "POST":
            with trava:
                esperado, sessao["captcha"] = sessao["captcha"], None
            if not esperado or self.campo("txtTexto_captcha_serpro_gov_br").upper() != esperado:
                self.pagina("<p>Esclarecimentos adicionais</p><p>Digite os caracteres acima</p>", "iso-8859-1")
                return
            cnpj = re.sub(r"\D", "", self.campo("cnpj"))
            if len(cnpj) != 14:
                self.erro_receita("O número do CNPJ não possui 14 dígitos. Verifique se o mesmo foi digitado corretamente.")
            elif not cnpj_valido(cnpj):
                self.erro_receita("O número do CNPJ não é válido. Verifique se o mesmo foi digitado corretamente.")
            elif cnpj not in self.server.dados.empresas:
                self.erro_receita("Não existe no Cadastro de Pessoas Jurídicas o número de CNPJ informado. Verifique se o mesmo foi digitado corretamente.")
            else:
                empresa = self.server.dados.empresas[cnpj]
                linhas = "".join("<tr><td>%s</td><td><b>%s</b></td></tr>" % (html.escape(k.upper()), html.escape(str(v)))
                                 for k, v in empresa.items())
                self.pagina("<h1>Comprovante de Inscrição e de Situação Cadastral</h1><table>%s</table>" % linhas, "iso-8859-1")
        elif pagina == "Cnpjreva_Erro.asp":
            self.pagina("<p>%s</p>" % html.escape((self.consulta.get("erro") or [""])[0]), "iso-8859-1")
        else:
            self.responder(404, "text/plain", b"Not found")

    def erro_receita(self, mensagem):
        destino = "http://%s%sCnpjreva_Erro.asp?erro=%s" % (RECEITA, BASE_CNPJ, urllib.parse.quote(mensagem))
        self.responder(302, "text/html", b"", (("Location", destino),))

    # ----- ReceitaWS -----
    def receitaws(self, cnpj):
        if not cnpj_valido(cnpj):
            resposta = {"status": "ERROR", "message": "CNPJ inválido"}
        elif cnpj not in self.server.dados.empresas:
            resposta = {"status": "ERROR", "message": "CNPJ rejeitado pela Receita Federal"}
        else:
            resposta = dict(self.server.dados.empresas[cnpj], status="OK")
        self.responder(200, "application/json; charset=utf-8", json.dumps(resposta, ensure_ascii=False).encode("utf-8"))

    # ----- NF-e and CT-e portals -----
    def portal(self, portal, host, metodo, pagina):
        sessao, cookie = self.sessao("ASP.NET_SessionId")
        estado = '<input type="hidden" name="__VIEWSTATE" value="%s"><input type="hidden" name="__EVENTVALIDATION" value="%s">' % (
            secrets.token_hex(8), secrets.token_hex(8))
        if pagina == "captcha.aspx":
            # The captcha that a person solves in the browser; its text is the answer the
            # consultation form takes until a lookup finds its document.
            texto = texto_captcha()
            with trava:
                desafios.add(texto)
            self.responder(200, "image/svg+xml", imagem_captcha(texto), cookie)
        elif pagina == "consultaRecaptcha.aspx" and metodo == "GET":
            self.pagina(
                '<form id="aspnetForm" method="post">%s'
                '<input type="text" name="ctl00$ContentPlaceHolder1$txtChaveAcessoResumo" id="ctl00_ContentPlaceHolder1_txtChaveAcessoResumo">'
                '<input type="submit" name="ctl00$ContentPlaceHolder1$btnConsultar" value="Continuar" id="ctl00_ContentPlaceHolder1_btnConsultar">'
                '</form>' % estado, cabecalhos=cookie)
        elif pagina == "consultaRecaptcha.aspx":
            resposta = self.campo(portal["token"])
            with trava:
                valido = resposta in desafios
            chave = self.campo("ctl00$ContentPlaceHolder1$txtChaveAcessoResumo")
            encontrado = self.server.dados.documento(chave)
            if not valido:
                self.erro_portal(portal, "Código da Imagem inválido. Tente novamente.")
            elif encontrado is None or chave[20:22] != portal["modelo"]:
                self.erro_portal(portal, "Chave de Acesso inexistente ou não localizada.")
            else:
                with trava:
                    desafios.discard(resposta)
                    sessao["chave"] = chave
                xml, cancelada = encontrado
                situacao = CANCELADA if cancelada else "Situação Atual: AUTORIZADA (Ambiente de autorização: produção)"
                emitente = re.search(r"<emit>.*?<xNome>(.*?)</xNome>", xml, re.S)
                self.pagina(
                    '<form id="aspnetForm" method="post" action="consultaResumo.aspx">%s'
                    '<span id="lblChave">%s</span><span id="lblEmitente">%s</span><p>%s</p>'
                    '<input type="text" name="ctl00$txtPalavraChave" id="ctl00_txtPalavraChave" value="">'
                    '<input type="text" style="display:none" name="ctl00$ContentPlaceHolder1$txtRequerCertificado" id="ctl00_ContentPlaceHolder1_txtRequerCertificado" value="1">'
                    '<input type="submit" name="ctl00$ContentPlaceHolder1$btnConsultaCompleta" id="ctl00_ContentPlaceHolder1_btnConsultaCompleta" value="Consulta Completa">'
                    '<input type="submit" name="ctl00$ContentPlaceHolder1$btnDownload" id="ctl00_ContentPlaceHolder1_btnDownload" value="Download do documento">'
                    '</form>' % (estado, chave, html.escape(emitente.group(1) if emitente else ""), situacao), cabecalhos=cookie)
        elif pagina == "consultaResumo.aspx" and metodo == "POST":
            if not sessao["chave"] or not self.campo("ctl00$ContentPlaceHolder1$btnDownload"):
                self.pagina('<div id="ctl00_ContentPlaceHolder1_pnlErro">Sessão expirada.</div>')
                return
            token = secrets.token_hex(12)
            with trava:
                downloads[token] = sessao["chave"]
            self.responder(302, "text/html", b"", (("Location", "https://%s/portal/download.aspx?id=%s" % (host, token)),))
        elif pagina == "download.aspx":
            chave = downloads.get((self.consulta.get("id") or [""])[0])
            encontrado = self.server.dados.documento(chave or "")
            cnpj = self.certificado_cliente and (valor_der(self.certificado_cliente, CNPJ_OID) or valor_der(self.certificado_cliente, CPF_OID))
            if encontrado is None:
                self.pagina('<div id="ctl00_ContentPlaceHolder1_pnlErro">Documento não encontrado.</div>')
            elif not cnpj or cnpj[-14:].lstrip("0") not in {c.lstrip("0") for c in cnpjs_do_documento(encontrado[0])}:
                self.pagina('<div id="ctl00_ContentPlaceHolder1_pnlErro">%s</div>' % portal["nao_autorizado"])
            else:
                self.responder(200, "text/xml; charset=utf-8", encontrado[0].encode("utf-8"),
                               (("Content-Disposition", "attachment; filename=%s.xml" % chave),))
        else:
            self.responder(404, "text/plain", b"Not found")

    def erro_portal(self, portal, mensagem):
        if portal["modelo"] == "55":
            self.pagina('<span id="ctl00_ContentPlaceHolder1_bltMensagensErro">%s</span>' % mensagem)
        else:
            self.pagina('<ul class="listaErro"><li>%s</li></ul>' % mensagem)

    # ----- SEFAZ DF-e distribution web service (SOAP 1.2) -----
    def distribuicao(self):
        if not self.certificado_cliente:
            self.responder(403, "text/plain", b"Certificado digital do cliente requerido")
            return
        pedido = ET.fromstring(self.corpo)
        dist = next(n for n in pedido.iter() if n.tag.endswith("distDFeInt"))
        valor = lambda nome: next((n.text for n in dist.iter() if n.tag.split("}")[-1] == nome), None)
        cnpj = valor("CNPJ") or valor("CPF")
        chave = valor("chNFe")
        ult_nsu = int(valor("ultNSU") or 0)
        docs = []
        for nsu, (chave_doc, xml) in enumerate(self.server.dados.documentos(), start=1):
            if chave_doc[20:22] == "55" and cnpj_destinatario(xml) == cnpj and (chave == chave_doc if chave else nsu > ult_nsu):
                docs.append((nsu, xml))
        if docs:
            lote = "".join('<docZip NSU="%015d" schema="procNFe_v4.00.xsd">%s</docZip>' % (
                nsu, base64.b64encode(gzip.compress(xml.encode("utf-8"))).decode()) for nsu, xml in docs)
            ret = '<cStat>138</cStat><xMotivo>Documento localizado</xMotivo><dhResp>2026-01-01T00:00:00-03:00</dhResp>' \
                  '<ultNSU>%015d</ultNSU><maxNSU>%015d</maxNSU><loteDistDFeInt>%s</loteDistDFeInt>' % (docs[-1][0], docs[-1][0], lote)
        else:
            ret = '<cStat>137</cStat><xMotivo>Nenhum documento localizado</xMotivo><dhResp>2026-01-01T00:00:00-03:00</dhResp>' \
                  '<ultNSU>%015d</ultNSU><maxNSU>%015d</maxNSU>' % (ult_nsu, ult_nsu)
        corpo = ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="http://www.w3.org/2003/05/soap-envelope">'
                 '<soap:Body><nfeDistDFeInteresseResponse xmlns="http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe">'
                 '<nfeDistDFeInteresseResult><retDistDFeInt xmlns="%s" versao="1.01"><tpAmb>1</tpAmb><verAplic>1.0</verAplic>%s'
                 '</retDistDFeInt></nfeDistDFeInteresseResult></nfeDistDFeInteresseResponse></soap:Body></soap:Envelope>') % (NS_NFE, ret)
        self.responder(200, "application/soap+xml; charset=utf-8", corpo.encode("utf-8"))


class Servidor(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    argumentos = argparse.ArgumentParser()
    argumentos.add_argument("--porta", type=int, default=8088)
    argumentos.add_argument("--ca", required=True)
    argumentos.add_argument("--ca-chave", required=True)
    argumentos.add_argument("--dados", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "dados"))
    opcoes = argumentos.parse_args()
    servidor = Servidor(("127.0.0.1", opcoes.porta), Atendente)
    servidor.dados = Dados(opcoes.dados)
    servidor.certificados = Certificados(opcoes.ca, opcoes.ca_chave)
    print("porta %d" % servidor.server_address[1], flush=True)
    servidor.serve_forever()


if __name__ == "__main__":
    main()
