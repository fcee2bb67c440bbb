// Helpers the TenkaPass components call through JS interop.
window.tenkapass = {
    /** Opens a link in a new window, cut off from this page. */
    openExternal(url) {
        window.open(url, "_blank", "noopener");
    }
};
