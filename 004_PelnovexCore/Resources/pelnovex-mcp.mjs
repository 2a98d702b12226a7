#!/usr/bin/env node
// Pelnovex MCP server (stdio, JSON-RPC 2.0, one message per line). It reads what the Grasshopper
// bridge publishes under GALREDOR_PELNOVEX_ROOT (bridge.json, components.json, canvas-index.json)
// and hands edits to it as request files: pending/<id>.json in, completed/<id>.json back.
import { existsSync, mkdirSync, readFileSync, renameSync, writeFileSync } from "node:fs";
import { join } from "node:path";
import { randomUUID } from "node:crypto";
import { createInterface } from "node:readline";

const root = process.env.GALREDOR_PELNOVEX_ROOT;
const githubApi = (process.env.GALREDOR_GITHUB_API || "https://api.github.com").replace(/\/+$/, "");
const answerTimeoutMs = 15 * 60 * 1000; // the bridge gives up on a claim after 15 minutes

const readJson = (name) => {
  const path = join(root, name);
  return existsSync(path) ? JSON.parse(readFileSync(path, "utf8")) : null;
};
const sleep = (ms) => new Promise((resolve) => setTimeout(resolve, ms));

async function canvas() {
  const bridge = readJson("bridge.json");
  if (!bridge) throw new Error("No Pelnovex bridge found: place the Pelnovex component on the active Grasshopper canvas.");
  return { bridge, index: readJson("canvas-index.json") };
}

async function components({ query = "", maxItems = 50 }) {
  const catalog = readJson("components.json");
  if (!catalog) throw new Error("The component catalog has not been written yet.");
  const words = String(query).toLowerCase().split(/\s+/).filter(Boolean);
  const matches = catalog.components.filter((component) => {
    const text = [component.name, component.nickName, component.description, component.category, component.subCategory]
      .join(" ").toLowerCase();
    return words.every((word) => text.includes(word));
  });
  return { total: matches.length, components: matches.slice(0, maxItems) };
}

async function templates() {
  const { bridge } = await canvas();
  const address = `${githubApi}/repos/${bridge.templateRepository}/git/trees/${encodeURIComponent(bridge.templateBranch)}?recursive=1`;
  const response = await fetch(address, { headers: { "User-Agent": "Pelnovex", Accept: "application/vnd.github+json" } });
  if (!response.ok) throw new Error(`The template catalog answered ${response.status} for ${address}.`);
  const tree = (await response.json()).tree || [];
  return tree.map((entry) => entry.path)
    .filter((path) => /\.ghx?$/i.test(path) && !path.split("/").slice(0, -1).some((part) => part.toLowerCase() === "internal"));
}

async function request(args) {
  const { bridge } = await canvas();
  const id = randomUUID();
  const pending = join(root, "pending");
  mkdirSync(pending, { recursive: true });
  const body = { ...args, id, requestedAt: new Date().toISOString(), source: "pelnovex-mcp", targetBridgeId: bridge.bridgeId };
  // Written under another name, then renamed, so the bridge never claims a half-written file.
  writeFileSync(join(pending, `${id}.part`), JSON.stringify(body, null, 2));
  renameSync(join(pending, `${id}.part`), join(pending, `${id}.json`));
  const completed = join(root, "completed", `${id}.json`);
  for (const started = Date.now(); Date.now() - started < answerTimeoutMs; await sleep(250)) {
    if (existsSync(completed)) return JSON.parse(readFileSync(completed, "utf8"));
  }
  throw new Error("The Grasshopper bridge did not answer in time.");
}

const tools = {
  pelnovex_canvas: { run: canvas, description: "The active Grasshopper document: every object with its parameters, wiring, values and messages.", properties: {} },
  pelnovex_components: { run: components, description: "Search the installed component catalog by words (name, category, description).", properties: { query: { type: "string" }, maxItems: { type: "number" } } },
  pelnovex_templates: { run: templates, description: "The template catalog that matches this GalreDor version.", properties: {} },
  pelnovex_request: {
    run: request,
    description: "Apply one request to the canvas (see the pelnovex skill for the kinds and their fields) and return its result.",
    properties: { kind: { type: "string" } },
    required: ["kind"],
  },
};

const send = (message) => process.stdout.write(JSON.stringify({ jsonrpc: "2.0", ...message }) + "\n");

async function handle(message) {
  const { id, method, params } = message;
  if (id === undefined) return; // notifications need no answer
  if (method === "initialize") {
    return send({ id, result: { protocolVersion: params?.protocolVersion || "2024-11-05", capabilities: { tools: {} }, serverInfo: { name: "pelnovex", version: process.env.GALREDOR_PELNOVEX_VERSION || "" } } });
  }
  if (method === "ping") return send({ id, result: {} });
  if (method === "tools/list") {
    return send({ id, result: { tools: Object.entries(tools).map(([name, tool]) => ({
      name, description: tool.description,
      inputSchema: { type: "object", properties: tool.properties, required: tool.required || [], additionalProperties: name === "pelnovex_request" },
    })) } });
  }
  if (method === "tools/call") {
    const tool = tools[params?.name];
    if (!tool) return send({ id, error: { code: -32602, message: `Unknown tool: ${params?.name}` } });
    try {
      const result = await tool.run(params.arguments || {});
      return send({ id, result: { content: [{ type: "text", text: JSON.stringify(result, null, 2) }], isError: result?.state === "failed" } });
    } catch (error) {
      return send({ id, result: { content: [{ type: "text", text: error.message }], isError: true } });
    }
  }
  send({ id, error: { code: -32601, message: `Unknown method: ${method}` } });
}

createInterface({ input: process.stdin }).on("line", (line) => {
  if (!line.trim()) return;
  let message;
  try { message = JSON.parse(line); } catch { return send({ id: null, error: { code: -32700, message: "Parse error" } }); }
  handle(message);
});
