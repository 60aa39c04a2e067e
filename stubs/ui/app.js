// Stand-in for the product's web UI: the script of index.html, kept in its own file as the Content-Security-Policy (script-src 'self') asks.
fetch("/api/").then(r => r.json()).then(a => document.getElementById("version").textContent = "Version " + a.Version.Version + ", zone " + a.Zone.Uri);
fetch("/api/Zone/Deployments").then(r => r.json()).then(list => list.forEach(d => {
	const item = document.createElement("li");
	item.textContent = d.Name + (d.Enabled ? "" : " (installed)");
	document.getElementById("deployments").appendChild(item);
}));
