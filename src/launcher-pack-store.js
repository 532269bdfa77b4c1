// The launcher's pack store, seen from the /play page: whether a pack is ready locally. The gate
// route answers {"ready": true, "bytes": N} or {"ready": false}; anything else is not ready.
window.launcherPacks = Object.freeze({
  ready: async (name) => {
    try {
      const answer = await fetch('/play/p/.gate/' + encodeURIComponent(name), { cache: 'no-store' });
      const state = answer.ok ? await answer.json() : null;
      return state !== null && state.ready === true;
    } catch {
      return false;
    }
  },
});
