#!/usr/bin/env bash
# Stand-in for the language model behind the agent programs: points each program at stubs/ModelServer.
# Usage: agent-env.sh PORT HOME_DIR
#   Writes the programs' own user settings under HOME_DIR (Codex's config.toml, OpenCode's opencode.json,
#   Pi's models.json and settings.json) and gives the environment that goes with them: exported when the
#   script is sourced, printed as KEY=VALUE lines when it is run. Nothing outside HOME_DIR is touched.
port=${1:?usage: agent-env.sh PORT HOME_DIR}
home=${2:?usage: agent-env.sh PORT HOME_DIR}
mkdir -p "$home"
home=$(cd "$home" && pwd)
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)
url=http://127.0.0.1:$port

# Codex: a provider on the Responses API. gpt-5.5 is a model in Codex's own catalog, so Codex offers it
# its apply_patch tool (a model it does not know gets only shell tools); the stand-in ignores the name.
mkdir -p "$home/.codex"
cat > "$home/.codex/config.toml" <<EOF
model = "gpt-5.5"
model_provider = "stand-in"

[model_providers.stand-in]
name = "Stand-in model"
base_url = "$url/v1"
wire_api = "responses"

# Codex declares its sub-agent tools (spawn_agent, wait_agent, ...) only with this feature on.
[features]
multi_agent_v2 = true
EOF

# OpenCode: its bundled anthropic provider with the stand-in's address and one model; no other provider
# (its version 2 runtime ignores enabled_providers, and a policy keeps its free "opencode" provider off).
mkdir -p "$home/.config/opencode"
cat > "$home/.config/opencode/opencode.json" <<EOF
{
  "\$schema": "https://opencode.ai/config.json",
  "model": "anthropic/stand-in",
  "small_model": "anthropic/stand-in",
  "enabled_providers": ["anthropic"],
  "autoupdate": false,
  "share": "disabled",
  "experimental": { "policies": [{ "action": "provider.use", "resource": "opencode", "effect": "deny" }] },
  "provider": {
    "anthropic": {
      "options": { "baseURL": "$url/v1", "apiKey": "stand-in" },
      "models": { "stand-in": { "name": "Stand-in model" } }
    }
  }
}
EOF

# Pi: a provider on the Anthropic Messages API, and that provider's model as the default. Pi also lists
# its built-in Anthropic models (ANTHROPIC_API_KEY is set), so their provider gets the same address.
mkdir -p "$home/.pi/agent"
cat > "$home/.pi/agent/models.json" <<EOF
{
  "providers": {
    "anthropic": { "baseUrl": "$url" },
    "stand-in": {
      "baseUrl": "$url", "api": "anthropic-messages", "apiKey": "stand-in",
      "models": [{ "id": "stand-in", "name": "Stand-in model", "contextWindow": 200000, "maxTokens": 8192 }]
    }
  }
}
EOF
cat > "$home/.pi/agent/settings.json" <<EOF
{ "defaultProvider": "stand-in", "defaultModel": "stand-in" }
EOF

vars=(
  # The programs from package.json come first, with the Node they need (Pi wants 22).
  "PATH=$root/node_modules/.bin:$PATH"
  "HOME=$home"
  "XDG_CONFIG_HOME=$home/.config" "XDG_DATA_HOME=$home/.local/share"
  "XDG_STATE_HOME=$home/.local/state" "XDG_CACHE_HOME=$home/.cache"
  # Claude Code and the ACP agent (it runs Claude Code): the stand-in as the API, no other traffic.
  "CLAUDE_CONFIG_DIR=$home/.claude"
  "ANTHROPIC_BASE_URL=$url" "ANTHROPIC_API_KEY=stand-in"
  "CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC=1" "DISABLE_AUTOUPDATER=1"
  "CODEX_HOME=$home/.codex"
  # OpenCode fetches its model list and plugins at start unless told not to.
  "OPENCODE_DISABLE_MODELS_FETCH=1" "OPENCODE_DISABLE_AUTOUPDATE=1"
  "OPENCODE_DISABLE_DEFAULT_PLUGINS=1" "OPENCODE_DISABLE_LSP_DOWNLOAD=1"
  "PI_CODING_AGENT_DIR=$home/.pi/agent" "PI_OFFLINE=1"
)
# The ACP agent starts Claude Code with --dangerously-skip-permissions allowed, which Claude Code
# refuses as root unless it is told it runs in a sandbox (CI and these machines run as root).
[[ $(id -u) == 0 ]] && vars+=("IS_SANDBOX=1")

if [[ "${BASH_SOURCE[0]}" != "$0" ]]; then
  for v in "${vars[@]}"; do export "$v"; done
else
  printf '%s\n' "${vars[@]}"
fi
