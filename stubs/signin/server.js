// Stand-in for the sign-in (token) endpoint that 008's DuaAadAuth asks through MSAL:
// https://login.microsoftonline.com/<tenant> (instance discovery, OpenID configuration and the
// client-credentials token endpoint). It knows the tenants and app registrations of tenants.json,
// checks client_id/client_secret/scope against them and issues an HS256-signed bearer token
// (key from --signing-key-file) that the backend stand-in verifies with the same key.
// Started by stubs/dua-env.sh inside its network namespace, where that name maps to 127.0.0.1.
'use strict';
const https = require('https');
const fs = require('fs');
const crypto = require('crypto');

const HOST = 'login.microsoftonline.com';

function args() {
  const a = { port: 443, host: '127.0.0.1' };
  const v = process.argv.slice(2);
  for (let i = 0; i < v.length; i += 2) a[v[i].replace(/^--/, '')] = v[i + 1];
  for (const k of ['config', 'cert', 'key', 'signing-key-file']) {
    if (!a[k]) { console.error(`missing --${k}`); process.exit(2); }
  }
  return a;
}
const opt = args();

// Read on every request, so an edited tenants file counts at once.
function tenants() { return JSON.parse(fs.readFileSync(opt.config, 'utf8')).Tenants || []; }
function findTenant(name) {
  const n = String(name || '').toLowerCase();
  return tenants().find(t => String(t.TenantId).toLowerCase() === n ||
    (t.Names || []).some(x => String(x).toLowerCase() === n));
}
const signingKey = Buffer.from(fs.readFileSync(opt['signing-key-file'], 'utf8').trim(), 'base64');

const b64url = b => Buffer.from(b).toString('base64').replace(/=+$/, '').replace(/\+/g, '-').replace(/\//g, '_');
function jwt(claims) {
  const head = b64url(JSON.stringify({ alg: 'HS256', typ: 'JWT' }));
  const body = b64url(JSON.stringify(claims));
  const sig = b64url(crypto.createHmac('sha256', signingKey).update(`${head}.${body}`).digest());
  return `${head}.${body}.${sig}`;
}

function send(res, status, obj) {
  const text = JSON.stringify(obj);
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', 'Cache-Control': 'no-store' });
  res.end(text);
}
function aadError(res, status, error, description) {
  send(res, status, {
    error, error_description: description, error_codes: [], timestamp: new Date().toISOString(),
    trace_id: crypto.randomUUID(), correlation_id: crypto.randomUUID(),
  });
}

function openIdConfiguration(t) {
  const base = `https://${HOST}/${t.TenantId}`;
  return {
    token_endpoint: `${base}/oauth2/v2.0/token`,
    token_endpoint_auth_methods_supported: ['client_secret_post'],
    authorization_endpoint: `${base}/oauth2/v2.0/authorize`,
    device_authorization_endpoint: `${base}/oauth2/v2.0/devicecode`,
    response_types_supported: ['code', 'id_token', 'code id_token', 'id_token token'],
    scopes_supported: ['openid', 'profile', 'email', 'offline_access'],
    issuer: `https://${HOST}/${t.TenantId}/v2.0`,
    tenant_region_scope: null,
    cloud_instance_name: 'microsoftonline.com',
  };
}

function tokenRequest(req, res, tenantName, form) {
  const t = findTenant(tenantName);
  if (!t) return aadError(res, 400, 'invalid_tenant', `Tenant '${tenantName}' not found.`);
  if (form.get('grant_type') !== 'client_credentials')
    return aadError(res, 400, 'unsupported_grant_type', 'Only client_credentials is served here.');
  const clientId = form.get('client_id');
  const app = (t.Apps || []).find(a => a.ClientId === clientId);
  if (!app) return aadError(res, 400, 'unauthorized_client', `Application '${clientId}' is not registered in tenant '${t.TenantId}'.`);
  if (form.get('client_secret') !== app.ClientSecret)
    return aadError(res, 401, 'invalid_client', 'Invalid client secret provided.');
  const scope = (form.get('scope') || '').split(' ').find(s => s.endsWith('/.default'));
  if (!scope) return aadError(res, 400, 'invalid_scope', 'A /.default scope is required for client credentials.');
  const resource = scope.slice(0, -'/.default'.length);
  const target = (t.Apps || []).find(a => `api://${a.ClientId}` === resource);
  if (!target) return aadError(res, 400, 'invalid_resource', `Resource '${resource}' is not registered in tenant '${t.TenantId}'.`);
  const now = Math.floor(Date.now() / 1000);
  const lifetime = 3599;
  const token = jwt({
    aud: resource, iss: `https://${HOST}/${t.TenantId}/v2.0`, iat: now, nbf: now, exp: now + lifetime,
    appid: clientId, azp: clientId, sub: clientId, tid: t.TenantId, ver: '2.0', jti: crypto.randomUUID(),
  });
  console.log(`${new Date().toISOString()}   issued token: tenant ${t.TenantId} client ${clientId} aud ${resource}`);
  send(res, 200, { token_type: 'Bearer', expires_in: lifetime, ext_expires_in: lifetime, access_token: token });
}

const server = https.createServer({ cert: fs.readFileSync(opt.cert), key: fs.readFileSync(opt.key) }, (req, res) => {
  const chunks = [];
  req.on('data', c => chunks.push(c));
  req.on('end', () => {
    const url = new URL(req.url, `https://${HOST}`);
    res.on('finish', () => console.log(`${new Date().toISOString()} ${req.method} ${url.pathname}${url.search} -> ${res.statusCode}`));
    try {
      const parts = url.pathname.split('/').filter(Boolean);
      // GET /<tenant|common>/discovery/instance?authorization_endpoint=https://<host>/<tenant>/...
      if (req.method === 'GET' && parts.length === 3 && parts[1] === 'discovery' && parts[2] === 'instance') {
        const ae = url.searchParams.get('authorization_endpoint');
        let tenant = parts[0];
        if (ae) {
          const u = new URL(ae);
          if (u.hostname.toLowerCase() !== HOST)
            return aadError(res, 400, 'invalid_instance', `Authority host '${u.hostname}' is not served here.`);
          tenant = u.pathname.split('/').filter(Boolean)[0] || tenant;
        }
        return send(res, 200, {
          tenant_discovery_endpoint: `https://${HOST}/${tenant}/v2.0/.well-known/openid-configuration`,
          'api-version': '1.1',
          metadata: [{ preferred_network: HOST, preferred_cache: HOST, aliases: [HOST] }],
        });
      }
      // GET /<tenant>[/v2.0]/.well-known/openid-configuration
      const wk = parts.indexOf('.well-known');
      if (req.method === 'GET' && wk > 0 && parts[wk + 1] === 'openid-configuration') {
        const t = findTenant(parts[0]);
        if (!t) return aadError(res, 400, 'invalid_tenant', `Tenant '${parts[0]}' not found.`);
        return send(res, 200, openIdConfiguration(t));
      }
      // POST /<tenant>/oauth2/v2.0/token
      if (req.method === 'POST' && parts.length === 4 && parts[1] === 'oauth2' && parts[2] === 'v2.0' && parts[3] === 'token') {
        return tokenRequest(req, res, parts[0], new URLSearchParams(Buffer.concat(chunks).toString('utf8')));
      }
      aadError(res, 404, 'not_found', `${req.method} ${url.pathname} is not served by the sign-in stand-in.`);
    } catch (e) {
      console.error(e);
      aadError(res, 500, 'server_error', String(e.message || e));
    }
  });
});

server.listen(Number(opt.port), opt.host, () => {
  if (opt['pid-file']) fs.writeFileSync(opt['pid-file'], String(process.pid));
  console.log(`${new Date().toISOString()} sign-in stand-in on https://${opt.host}:${opt.port} as ${HOST}`);
});
