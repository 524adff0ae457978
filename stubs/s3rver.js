// Stand-in for Amazon S3 on this machine, for the library's tests and example: the npm package
// s3rver does the storing; this file adds only what s3rver lacks for the library's calls.
// node stubs/s3rver.js                serves on 127.0.0.1 (port S3RVER_PORT, default 4568)
// node stubs/s3rver.js CMD ARGS...    serves, runs CMD with AWS_ENDPOINT_URL_S3 set to this
//                                     server, then stops and exits with CMD's exit code
'use strict';

const { spawn } = require('child_process');
const { Readable } = require('stream');
const S3rver = require('s3rver');
const { DUMMY_ACCOUNT } = require('s3rver/lib/models/account');
const S3Error = require('s3rver/lib/models/error');

// The key pairs that src/Integracao.cs signs with, as they stand there.
DUMMY_ACCOUNT.createKeyPair('<AWS_ACCESS_KEY_ID>', '<AWS_SECRET_ACCESS_KEY>');
DUMMY_ACCOUNT.createKeyPair('<AWS_UPLOAD_ACCESS_KEY_ID>', '<AWS_UPLOAD_SECRET_ACCESS_KEY>');

const port = Number(process.env.S3RVER_PORT || 4568);
const comando = process.argv.slice(2);
const server = new S3rver({
  address: '127.0.0.1',
  port,
  silent: comando.length > 0,
  resetOnClose: true,
  configureBuckets: [{ name: 'imgexemplo' }, { name: 'imgexemplohom' }],
});

// The SDK frames upload bodies as aws-chunked ("SIZE-IN-HEX;chunk-signature=...\r\nDATA\r\n" ...
// up to a 0-size chunk and trailer lines); s3rver would store that framing, so hand it the data.
function dadosDosChunks(corpo) {
  const partes = [];
  let pos = 0;
  for (;;) {
    const fim = corpo.indexOf('\r\n', pos);
    const tamanho = parseInt(corpo.toString('latin1', pos, fim).split(';')[0], 16);
    if (fim < 0 || !(tamanho > 0)) return Buffer.concat(partes);
    partes.push(corpo.subarray(fim + 2, fim + 2 + tamanho));
    pos = fim + 2 + tamanho + 2;
  }
}

server.middleware.unshift(async (ctx, next) => {
  // S3 refuses keys over 1024 bytes; s3rver would fail on the file name with a retried 500.
  const chave = decodeURIComponent(ctx.path.split('/').slice(2).join('/'));
  if (Buffer.byteLength(chave) > 1024) throw new S3Error('KeyTooLongError', 'Your key is too long');
  const headers = ctx.req.headers;
  if (String(headers['x-amz-content-sha256']).startsWith('STREAMING-')) {
    const pedacos = [];
    for await (const pedaco of ctx.req) pedacos.push(pedaco);
    const dados = dadosDosChunks(Buffer.concat(pedacos));
    headers['content-length'] = String(dados.length);
    const codificacao = (headers['content-encoding'] || '').split(',')
      .map(s => s.trim()).filter(s => s && s !== 'aws-chunked').join(',');
    if (codificacao) headers['content-encoding'] = codificacao;
    else delete headers['content-encoding'];
    ctx.req = Readable.from([dados]);
  }
  return next();
});

server.run().then(() => {
  const endereco = `http://127.0.0.1:${port}`;
  if (comando.length === 0) {
    console.log(`S3 stand-in at ${endereco} (buckets imgexemplo, imgexemplohom)`);
    return;
  }
  const filho = spawn(comando[0], comando.slice(1), {
    stdio: 'inherit',
    env: { ...process.env, AWS_ENDPOINT_URL_S3: endereco },
  });
  const terminar = codigo => server.close().then(() => process.exit(codigo));
  filho.on('error', e => { console.error(e.message); terminar(127); });
  filho.on('exit', (codigo, sinal) => terminar(sinal ? 1 : codigo));
});
