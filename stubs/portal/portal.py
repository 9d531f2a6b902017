#!/usr/bin/env python3
"""Stand-in for the Social Security's RED portal (w2.seg-social.es), which cannot be reached here.

It serves, over https on 127.0.0.1, only the pages, elements and texts that frmNavSRed reads and
writes: the ATR01 Jacada transaction (altas and bajas of workers, in two pages), the RED menu, a
Prosa form and a newer Prosa form. It validates what is submitted (NIF letter, CCC and NAF control
digits, dates) and keeps the workers it registered, so a later check finds them. A result offers
its reports in new windows: three PDFs and an FDF that fills the PDF form /formularios/IDC.pdf,
which is also served over plain http on the next port, for the program's own download.

The server asks for a client certificate. Headless Chromium presents none (the EO stand-in cannot
hand one to TLS), so with --exige-certificado every request is refused as the portal refuses an
unknown certificate: "Usuario no Autorizado".

    python3 portal.py [port] [--exige-certificado]      (port 8443 by default; http on port + 1)
"""
import datetime
import html
import http.server
import os
import re
import ssl
import subprocess
import sys
import tempfile
import threading
from urllib.parse import parse_qs, urlencode, urlsplit

ATR01 = "/Xhtml?JacadaApplicationName=SGIRED&E=I&AP=AFIR&TRANSACCION=ATR01"
LETRAS_NIF = "TRWAGMYFPDXBNJZSQVHLCKE"
registrados = {}  # (nif, ccc) -> fecha real of the alta
cerrojo = threading.Lock()
puerto_http = 0


def nif_valido(nif):
    return re.fullmatch(r"\d{8}[A-Z]", nif) is not None and LETRAS_NIF[int(nif[:8]) % 23] == nif[8]


def control_valido(digitos):
    """CCC and NAF: the last two digits are the rest of the others divided by 97."""
    return digitos.isdigit() and len(digitos) > 2 and int(digitos[:-2]) % 97 == int(digitos[-2:])


def fecha(dd, mm, aa):
    try:
        return datetime.date(2000 + int(aa), int(mm), int(dd))
    except ValueError:
        return None


def pagina(titulo, cuerpo, dil=""):
    return ("<html><head><meta charset='utf-8'><title>%s</title></head><body>"
            "<h1>%s</h1><div id='DIL'>%s</div>%s</body></html>"
            % (titulo, titulo, html.escape(dil), cuerpo))


def campos(nombres, valores):
    return "".join("<label>%s <input name='%s' value='%s'></label><br>" % (n, n, html.escape(valores.get(n, "")))
                   for n in nombres)


def ocultos(valores):
    return "".join("<input type='hidden' name='%s' value='%s'>" % (n, html.escape(v)) for n, v in valores.items())


def atr01_paso1(valores, dil=""):
    return pagina("ATR01 - Altas y bajas de trabajadores",
                  "<form id='jacadaform' name='jacadaform' method='post' action='%s&paso=1'>"
                  "<select name='cbo_ListaAltasBajas'><option value='A'>Alta</option><option value='B'>Baja</option></select><br>"
                  "%s<input type='submit' name='btn_Continuar' value='Continuar'></form>"
                  % (ATR01, campos(["txt_SDFNUMPFI", "txt_SDFREGAFI", "txt_SDFTESCTACOT", "txt_SDFCTACOT",
                                    "txt_USOLIBREEMPRESA"], valores)), dil)


def atr01_paso2(datos, valores, dil=""):
    return pagina("ATR01 - Fecha real de la situacion",
                  "<form id='jacadaform' name='jacadaform' method='post' action='%s&paso=2'>%s%s"
                  "<input type='submit' name='btn_Aceptar' value='Aceptar'></form>"
                  % (ATR01, ocultos(datos), campos(["txt_SDFFREALDD", "txt_SDFFREALMM", "txt_SDFFREALAA"], valores)), dil)


def informes(datos):
    """The result's reports, each opened in a new window, one after another."""
    consulta = urlencode(datos)
    urls = ["/informes/resolucion.pdf?", "/informes/IDC.pdf?", "/informes/justificante.pdf?", "/informes/IDC.fdf?"]
    return ("<script>%s.forEach(function (u, i) { setTimeout(function () { window.open(u + '%s'); }, 1500 * i); });"
            "</script>" % (urls, consulta))


def atr01(paso, v):
    if paso == "1":
        nif = v.get("txt_SDFNUMPFI", "").strip().upper()
        ccc = v.get("txt_SDFTESCTACOT", "") + v.get("txt_SDFCTACOT", "")
        if not nif_valido(nif):
            return atr01_paso1(v, "*1021 NUMERO DE DOCUMENTO DEL TRABAJADOR ERRONEO")
        if not re.fullmatch(r"\d{4}", v.get("txt_SDFREGAFI", "")) or len(ccc) != 11 or not control_valido(ccc):
            return atr01_paso1(v, "*1043 CODIGO DE CUENTA DE COTIZACION ERRONEO")
        datos = {"op": v.get("cbo_ListaAltasBajas", "A"), "nif": nif, "ccc": v["txt_SDFREGAFI"] + ccc,
                 "uso": v.get("txt_USOLIBREEMPRESA", "")}
        return atr01_paso2(datos, {})
    datos = {n: v.get(n, "") for n in ("op", "nif", "ccc", "uso")}
    real = fecha(v.get("txt_SDFFREALDD", ""), v.get("txt_SDFFREALMM", ""), v.get("txt_SDFFREALAA", ""))
    if real is None:
        return atr01_paso2(datos, v, "*0120 FECHA REAL ERRONEA")
    clave = (datos["nif"], datos["ccc"])
    with cerrojo:
        if datos["op"] == "A":
            if clave in registrados:
                return atr01_paso2(datos, v, "*3132 EL TRABAJADOR YA FIGURA EN ALTA EN ESTE CODIGO DE CUENTA")
            registrados[clave] = real
            dil = "*3408 ALTA REALIZADA CORRECTAMENTE"
        else:
            if clave not in registrados or registrados[clave] > real:
                return atr01_paso2(datos, v, "*3251 EL TRABAJADOR NO FIGURA EN ALTA EN ESTE CODIGO DE CUENTA EN ESA FECHA")
            del registrados[clave]
            dil = "*0350 BAJA REALIZADA CORRECTAMENTE"
    datos["fecha"] = real.strftime("%d/%m/%Y")
    if real < datetime.date.today() - datetime.timedelta(days=3):
        # Out of time: a notice, then the portal goes on by itself to the reports' page.
        return pagina("ATR01 - Aviso", "<script>setTimeout(function () { location.href = '/Xhtml?"
                      "JacadaApplicationName=SGIRED&TRANSACCION=ATR01&paso=informes&%s'; }, 1500);</script>"
                      % urlencode(datos), "*3083 AVISO: SITUACION PRESENTADA FUERA DE PLAZO")
    return pagina("ATR01 - Resultado", informes(datos), dil)


def prosa(v, nuevo):
    errores = []
    if not (len(v.get("NAF", "")) == 12 and control_valido(v["NAF"])):
        errores.append("El número de afiliación no es válido")
    if not re.fullmatch(r"[67]\d{8}", v.get("TELEFONO", "")):
        errores.append("El teléfono móvil debe tener 9 cifras y empezar por 6 o 7")
    if nuevo:
        return pagina("Prosa - Datos de contacto", "<div class='dialogoMensajes'><ul id='lista_mensajes'>%s</ul></div>"
                      % "".join("<li class='ERROR mensaje'>%s</li>" % e for e in errores))
    mensaje = ("<span class='mensajeError'>%s</span>" % errores[0]) if errores else "<p>Operación realizada correctamente</p>"
    return pagina("Prosa - Datos de contacto", "<div id='ARQContenMensaje'>%s</div>" % mensaje)


def prosa_formulario(nuevo):
    dialogo = "<div class='dialogoMensajes'><ul id='lista_mensajes'></ul></div>" if nuevo else ""
    return pagina("Prosa - Datos de contacto", dialogo + "<form id='formDatos' name='formDatos' method='post'>%s"
                  "<input type='submit' name='Enviar' value='Enviar'></form>" % campos(["NAF", "TELEFONO"], {}))


def texto_pdf(s):
    return s.replace("\\", "\\\\").replace("(", "\\(").replace(")", "\\)")


def hace_pdf(lineas, formulario=()):
    """A one-page PDF with the lines as text and, for a form, one text field a name."""
    contenido = "BT /F1 12 Tf 16 TL 50 790 Td %s ET" % " ".join("(%s) '" % texto_pdf(l) for l in lineas)
    refs = " ".join("%d 0 R" % (6 + i) for i in range(len(formulario)))
    acroform = " /AcroForm << /Fields [%s] /DA (/F1 10 Tf 0 g) /DR << /Font << /F1 4 0 R >> >> >>" % refs
    objetos = ["<< /Type /Catalog /Pages 2 0 R%s >>" % (acroform if formulario else ""),
               "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
               "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> "
               "/Contents 5 0 R%s >>" % (" /Annots [%s]" % refs if formulario else ""),
               "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
               "<< /Length %d >>\nstream\n%s\nendstream" % (len(contenido.encode("latin-1")), contenido)]
    objetos += ["<< /Type /Annot /Subtype /Widget /FT /Tx /T (%s) /Rect [200 %d 500 %d] /P 3 0 R /F 4 "
                "/DA (/F1 10 Tf 0 g) >>" % (n, 700 - 30 * i, 718 - 30 * i) for i, n in enumerate(formulario)]
    salida = b"%PDF-1.4\n"
    posiciones = []
    for i, o in enumerate(objetos, 1):
        posiciones.append(len(salida))
        salida += ("%d 0 obj\n%s\nendobj\n" % (i, o)).encode("latin-1")
    xref = len(salida)
    salida += ("xref\n0 %d\n0000000000 65535 f \n" % (len(objetos) + 1)).encode()
    salida += b"".join(b"%010d 00000 n \n" % p for p in posiciones)
    salida += ("trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objetos) + 1, xref)).encode()
    return salida


CAMPOS_IDC = ["NIF", "CCC", "ACCION", "FECHA"]


def informe(nombre, v):
    accion = "Alta" if v.get("op") == "A" else "Baja"
    valores = [v.get("nif", ""), v.get("ccc", ""), accion, v.get("fecha", "")]
    if nombre == "IDC.fdf":
        entradas = " ".join("<< /V (%s) /T (%s) >>" % (texto_pdf(x), n) for n, x in zip(CAMPOS_IDC, valores))
        fdf = "%%FDF-1.2\n1 0 obj\n<< /FDF << /F (http://127.0.0.1:%d/formularios/IDC.pdf) /Fields [ %s ] >> >>\nendobj\n" \
              "trailer\n<< /Root 1 0 R >>\n%%%%EOF\n" % (puerto_http, entradas)
        return "application/vnd.fdf", fdf.encode("latin-1")
    titulo = {"resolucion.pdf": "Resolucion", "IDC.pdf": "Informe de Datos para la Cotizacion",
              "justificante.pdf": "Justificante"}[nombre]
    return "application/pdf", hace_pdf([titulo + " - " + accion] + ["%s: %s" % c for c in zip(CAMPOS_IDC, valores)])


class Portal(http.server.BaseHTTPRequestHandler):
    exige_certificado = False

    def log_message(self, formato, *args):
        sys.stderr.write("portal: " + formato % args + "\n")

    def responde(self, cuerpo, tipo="text/html; charset=utf-8", estado=200):
        if isinstance(cuerpo, str):
            cuerpo = cuerpo.encode("utf-8")
        self.send_response(estado)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(cuerpo)))
        self.end_headers()
        self.wfile.write(cuerpo)

    def do_GET(self):
        self.atiende({})

    def do_POST(self):
        largo = int(self.headers.get("Content-Length", 0))
        self.atiende({k: v[-1] for k, v in parse_qs(self.rfile.read(largo).decode("utf-8"), keep_blank_values=True).items()})

    def atiende(self, enviado):
        url = urlsplit(self.path)
        v = {k: x[-1] for k, x in parse_qs(url.query, keep_blank_values=True).items()}
        v.update(enviado)
        https = isinstance(self.connection, ssl.SSLSocket)
        if https and self.exige_certificado and not self.connection.getpeercert():
            return self.responde(pagina("ACCESO AL SISTEMA RED", "<p>Usuario no Autorizado</p>"))
        if url.path == "/formularios/IDC.pdf":
            return self.responde(hace_pdf(["Informe de Datos para la Cotizacion"] + ["%s:" % c for c in CAMPOS_IDC],
                                          CAMPOS_IDC), "application/pdf")
        if not https:
            return self.responde("Not found", "text/plain", 404)
        if url.path == "/Xhtml" and v.get("TRANSACCION") == "ATR01":
            paso = v.get("paso", "")
            if paso == "informes":
                return self.responde(pagina("Generacion De Informes - ATR01", informes(
                    {n: v.get(n, "") for n in ("op", "nif", "ccc", "uso", "fecha")})))
            if paso in ("1", "2") and self.command == "POST":
                return self.responde(atr01(paso, v))
            # A query's SDFNUMPFI asks whether that worker is registered.
            nif = v.get("SDFNUMPFI", "")
            with cerrojo:
                alta = any(n == nif for n, _ in registrados)
            return self.responde(atr01_paso1({}, "*3132 EL TRABAJADOR YA FIGURA EN ALTA" if nif and alta else ""))
        if url.path.startswith("/informes/") and url.path[10:] in ("resolucion.pdf", "IDC.pdf", "justificante.pdf", "IDC.fdf"):
            return self.responde(*reversed(informe(url.path[10:], v)))
        if url.path == "/M/menuAFI-REMESAS.html":
            return self.responde(pagina("Sistema RED - Menu de Afiliacion y Remesas",
                                        "<ul><li><a href='%s'>ATR01 Altas y bajas</a></li></ul>" % ATR01))
        if url.path.startswith("/Prosa/"):
            nuevo = "nuevo" in url.path
            return self.responde(prosa(v, nuevo) if self.command == "POST" else prosa_formulario(nuevo))
        self.responde(pagina("Error", "<p>Pagina no encontrada</p>"), estado=404)


def main():
    global puerto_http
    args = [a for a in sys.argv[1:] if not a.startswith("--")]
    Portal.exige_certificado = "--exige-certificado" in sys.argv
    puerto = int(args[0]) if args else 8443
    puerto_http = puerto + 1
    carpeta = tempfile.mkdtemp(prefix="portal-")
    cert, clave = os.path.join(carpeta, "cert.pem"), os.path.join(carpeta, "clave.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj",
                    "/CN=w2.seg-social.es", "-keyout", clave, "-out", cert], check=True, capture_output=True)
    contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    contexto.load_cert_chain(cert, clave)
    contexto.load_verify_locations(cert)
    contexto.verify_mode = ssl.CERT_OPTIONAL
    seguro = http.server.ThreadingHTTPServer(("127.0.0.1", puerto), Portal)
    seguro.socket = contexto.wrap_socket(seguro.socket, server_side=True)
    plano = http.server.ThreadingHTTPServer(("127.0.0.1", puerto_http), Portal)
    threading.Thread(target=plano.serve_forever, daemon=True).start()
    print("portal: https://127.0.0.1:%d (http on %d)" % (puerto, puerto_http), flush=True)
    seguro.serve_forever()


if __name__ == "__main__":
    main()
