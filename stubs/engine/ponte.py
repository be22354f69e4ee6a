#!/usr/bin/env python3
"""Stand-in for the conversion engine that the converter runs, one process a command:

    ponte.py <command> <parameters.json>

The real engine renders faces for the ObretixFaces plugin and is not in this repository. This one
speaks the same protocol (JSON lines out: "etapa" steps, then one "fim" with "dados", or an "erro"
with a code in "texto" and a "detalhe") and does the pack work itself: it reads face packs, applies
the options that change what a pack holds (body, tattoo, excluded parts, tone), installs, renames
and copies faces. What only the real renderer uses (webp, pasta_pes, the eye and hair settings) is
passed over. Python 3, standard library only.
"""
import json
import os
import shutil
import struct
import sys
import zipfile
import zlib


class Erro(Exception):
    def __init__(self, codigo, detalhe=""):
        super().__init__(codigo)
        self.codigo, self.detalhe = codigo, detalhe


def saida(**msg):
    print(json.dumps(msg), flush=True)


def etapa(id, texto):
    saida(t="etapa", id=id, texto=texto)


def png(cor, lado=4):
    """A flat-colour RGB PNG of lado x lado pixels."""
    def bloco(tipo, dados):
        return struct.pack(">I", len(dados)) + tipo + dados + struct.pack(">I", zlib.crc32(tipo + dados))
    linhas = b"".join(b"\0" + bytes(cor) * lado for _ in range(lado))
    return (b"\x89PNG\r\n\x1a\n" + bloco(b"IHDR", struct.pack(">IIBBBBB", lado, lado, 8, 2, 0, 0, 0))
            + bloco(b"IDAT", zlib.compress(linhas)) + bloco(b"IEND", b""))


def estado(p):
    """The base skins by tone, 1.png to 20.png, light to dark."""
    pasta = os.path.join(os.path.dirname(os.path.abspath(__file__)), "tons")
    os.makedirs(pasta, exist_ok=True)
    for n in range(1, 21):
        k = (n - 1) / 19
        with open(os.path.join(pasta, f"{n}.png"), "wb") as f:
            f.write(png((round(245 - 170 * k), round(215 - 160 * k), round(190 - 150 * k))))
    return {"tons": pasta}


def pacotes(arquivo):
    """(rosto, path) of each pack of a source: one .zip (rosto "") or a folder of them."""
    arquivo = arquivo or ""
    if os.path.isfile(arquivo) and zipfile.is_zipfile(arquivo):
        return [("", arquivo)]
    if os.path.isdir(arquivo):
        lista = [(n, os.path.join(arquivo, n)) for n in sorted(os.listdir(arquivo))
                 if n.lower().endswith(".zip") and zipfile.is_zipfile(os.path.join(arquivo, n))]
        if lista:
            return lista
    raise Erro("ORIGEM_INVALIDA", arquivo)


def pacote(arquivo, rosto):
    for r, caminho in pacotes(arquivo):
        if r == (rosto or ""):
            return caminho
    raise Erro("ROSTO_INEXISTENTE", rosto)


def info(caminho):
    """The info.txt lines of a pack; a zip without one is no pack."""
    with zipfile.ZipFile(caminho) as z:
        if "info.txt" not in z.namelist():
            raise Erro("ORIGEM_INVALIDA", caminho)
        return [l.strip() for l in z.read("info.txt").decode("utf-8").splitlines() if l.strip()]


def valor(linhas, chave):
    return next((l[len(chave):] for l in linhas if l.startswith(chave)), "")


def aplicar(linhas, o, nome=None, id=None):
    """The info.txt lines with the options applied and, when given, the new name and id."""
    o = o or {}
    tom, novas = o.get("Tom"), []
    for l in linhas:
        if ((o.get("Corpo") is False and l.startswith("body="))
                or (o.get("Tatuagem") is False and l.startswith("ink="))
                or (l.startswith("part=") and l[5:].split("|")[0] in (o.get("Excluir") or []))
                or (nome is not None and l.startswith("name="))
                or (id is not None and l.startswith("id="))):
            continue
        if tom is not None and l.startswith("bodytone="):
            # o tom muda, os multiplicadores ficam
            l, tom = f"bodytone={tom}|" + (l[9:].split("|", 1) + ["1,1,1"])[1], None
        novas.append(l)
    if tom is not None:
        novas.append(f"bodytone={tom}|1,1,1")
    return ([f"name={nome}"] if nome is not None else []) + ([f"id={id}"] if id is not None else []) + novas


def escrever(origem, destino, linhas):
    """Writes the pack at origem to destino with new info.txt lines."""
    os.makedirs(os.path.dirname(destino), exist_ok=True)
    with zipfile.ZipFile(origem) as z, zipfile.ZipFile(destino + ".tmp", "w", zipfile.ZIP_DEFLATED) as novo:
        for e in z.infolist():
            if e.filename != "info.txt":
                novo.writestr(e, z.read(e))
        novo.writestr("info.txt", "\n".join(linhas) + "\n")
    os.replace(destino + ".tmp", destino)


def ler(p):
    rostos = []
    for rosto, caminho in pacotes(p.get("arquivo")):
        linhas = info(caminho)
        rostos.append({"rosto": rosto, "nome": valor(linhas, "name="), "id": valor(linhas, "id=")})
    return {"rostos": rostos}


def previa(p):
    caminho = pacote(p.get("arquivo"), p.get("rosto"))
    destino = os.path.join(p["dir"], f"previa_{os.getpid()}.zip")
    escrever(caminho, destino, aplicar(info(caminho), p.get("opcoes")))
    return {"arquivo": destino}


def instalar(pasta, id, nome, arquivo, rosto, opcoes):
    """Installs <pasta>/<id>/face.tface, the folder holding only that; returns the folder."""
    if not pasta:
        raise Erro("PASTA_INEXISTENTE", "")
    caminho = pacote(arquivo, rosto)
    id = int(id)
    etapa("montar", f"building face {id}")
    linhas = aplicar(info(caminho), opcoes, nome or "", id)
    destino = os.path.join(pasta, str(id))
    novo = destino + ".novo"
    shutil.rmtree(novo, ignore_errors=True)
    escrever(caminho, os.path.join(novo, "face.tface"), linhas)
    etapa("instalar", f"installing face {id}")
    shutil.rmtree(destino, ignore_errors=True)
    os.replace(novo, destino)
    return destino


def converter(p):
    return {"pasta": instalar(p.get("pasta"), p["id"], p.get("nome"), p.get("arquivo"), p.get("rosto"), p.get("opcoes"))}


def reconverter(p):
    feitos, falhas = [], []
    for item in p.get("itens") or []:
        nome = item.get("nome") or str(item.get("id"))
        etapa("item", nome)
        try:
            pasta = instalar(p.get("pasta"), item["id"], item.get("nome"), item.get("arquivo"), item.get("rosto"), item.get("opcoes"))
            feitos.append({"id": item["id"], "pasta": pasta})
        except Erro as e:
            falhas.append({"nome": nome, "erro": e.codigo})
    return {"feitos": feitos, "falhas": falhas}


def previa_tface(p):
    os.makedirs(p["dir"], exist_ok=True)
    feitos = []
    for i, pasta in enumerate(p.get("pastas") or []):
        tface = os.path.join(pasta, "face.tface")
        if os.path.isfile(tface):
            destino = os.path.join(p["dir"], f"{i}_{os.path.basename(os.path.normpath(pasta))}.zip")
            shutil.copyfile(tface, destino)
            feitos.append({"pasta": pasta, "arquivo": destino})
    return {"feitos": feitos}


def renomear(p):
    pasta = p.get("pasta") or ""
    tface = os.path.join(pasta, "face.tface")
    if not os.path.isdir(pasta):
        raise Erro("PASTA_INEXISTENTE", pasta)
    if not os.path.isfile(tface):
        raise Erro("ORIGEM_INVALIDA", tface)
    id = int(p["id"])
    escrever(tface, tface, aplicar(info(tface), None, p.get("nome") or "", id))
    nova = os.path.join(os.path.dirname(os.path.normpath(pasta)), str(id))
    if os.path.normcase(os.path.abspath(nova)) != os.path.normcase(os.path.abspath(pasta)):
        shutil.rmtree(nova, ignore_errors=True)
        shutil.move(pasta, nova)
    return {"pasta": nova}


COMANDOS = {"estado": estado, "ler": ler, "previa": previa, "converter": converter,
            "reconverter": reconverter, "previa-tface": previa_tface, "renomear-obretix": renomear}


def main():
    comando = sys.argv[1] if len(sys.argv) > 1 else ""
    try:
        if comando not in COMANDOS:
            raise Erro("COMANDO_DESCONHECIDO", comando)
        # o programa grava os parâmetros em UTF-8 com BOM
        with open(sys.argv[2], encoding="utf-8-sig") as f:
            parametros = json.load(f)
        saida(t="fim", dados=COMANDOS[comando](parametros))
    except Erro as e:
        saida(t="erro", texto=e.codigo, detalhe=e.detalhe)


if __name__ == "__main__":
    main()
