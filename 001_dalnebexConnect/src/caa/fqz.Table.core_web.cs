namespace caa
{
    internal partial class fqz
    {
        // ---- shared ----

        // ---- WsProtocol: dalnebex.WEB message types and lease reasons ----
        public static string qU() => "data";
        public static string vL() => "subscribe";
        public static string BPv() => "init";
        public static string BpB() => "init.values";
        public static string aCV() => "clock";
        public static string BPW() => "import";
        public static string BPT() => "import.answer";
        public static string BPt() => "catalog.changed";
        public static string BPx() => "config.get";
        public static string BPU() => "config.get.answer";
        public static string BPY() => "config.set";
        public static string BPu() => "config.result";
        public static string Bpa() => "discover";
        public static string BPV() => "discover.answer";
        public static string BpA() => "discover.bind";
        public static string BPs() => "resync";
        public static string BPw() => "resync-begin";
        public static string BPX() => "resync-end";
        public static string BPy() => "writeseat.takeover";
        public static string BPZ() => "document.lease.request";
        public static string BPz() => "document.lease.release";
        public static string BPr() => "document.lease.answer";
        public static string BPS() => "document.lease.transfer.answer";
        public static string BPR() => "document.lease.state";
        public static string aop() => "document.active";
        public static string ut() => "write_seat_held";
        public static string aog() => "write_seat_held";
        public static string BDY() => "document_mismatch";
        public static string SU() => "input";

        // ---- ProcessImageDecoder: area aliases, default types, issue kinds and texts ----
        public static string Bki() => "E";
        public static string ET() => "I";
        public static string Bpb() => "A";
        public static string EV() => "Q";
        public static string pj() => ": ";
        public static string XI() => "parse_error";
        public static string BpC() => "invalid address";
        public static string Vi() => "BOOL";
        public static string fd() => "BYTE";
        public static string Bpc() => "out_of_bounds";
        public static string BpD() => "bytes ";
        public static string Ti() => "..";
        public static string Bpd() => " lie outside the process image of ";
        public static string BpE() => " bytes";
        public static string XL() => "overlap";
        public static string Bpe() => "address overlap: ";
        public static string aKt() => " (";
        public static string BpF() => ") overlaps ";
        public static string Eq() => ")";
        public static string Bpf() => "area ";
        public static string BpG() => ", bytes ";
        public static string Bpg() => "bytes ";

        // ---- ViewerServiceCli: management flags ----
        public static string BsZ() => "--viewer-service-start";
        public static string Bsz() => "--viewer-service-stop";
        public static string BTA() => "--start-viewer-service";
        public static string BTa() => "--stop-viewer-service";
        public static string BTB() => "--trust-project-code";
        public static string Bqz() => "--project";
        public static string BSt() => "--document";
        public static string BSU() => "--performance";
        public static string BSu() => "--wait-ready";
        public static string BGb() => "--urls";
        public static string BKO() => "--data-dir";
        public static string pr() => "--port";
        public static string BKN() => "--project-root";
        public static string pS() => "--";
        public static string BTd() => "low";
        public static string BTE() => "medium";
        public static string BTe() => "high";

        // ---- ViewerServiceCli: argument errors ----
        public static string BSq() => "Service flag given twice or with a value: ";
        public static string BTb() => "Unknown argument for viewer service management: ";
        public static string BST() => "Missing or repeated value for ";
        public static string BTC() => "Give exactly one of --viewer-service-start and --viewer-service-stop.";
        public static string BTc() => "--viewer-service-stop takes no project, document, performance, wait or trust options.";
        public static string BTD() => "--project is required to start the viewer service.";
        public static string BTF() => "--performance must be low, medium or high.";
        public static string BTf() => "--wait-ready must be a positive number of seconds.";

        // ---- ViewerServiceCli: HTTP answers ----
        public static string wR() => "instance";
        public static string CHd() => "interfaces";
        public static string ape() => "detail";
        public static string WT() => "error";
        public static string aBk() => "message";
        public static string CHE() => "The viewer service request failed.";

        // ---- viewer service failure reasons (= ViewerServiceReasons) ----
        public static string Bmf() => "unsupported_platform";
        public static string BmF() => "headless_not_supported";
        public static string Bmi() => "webgpu_unavailable";
        public static string BsT() => "node_unavailable";
        public static string Bst() => "browser_not_found";
        public static string BTI() => "loopback_origin_required";
        public static string apF() => "browser_conflict";
        public static string BTJ() => "browser_in_use";
        public static string BTj() => "profile_locked";
        public static string BTk() => "invalid_path";
        public static string BTL() => "project_required";
        public static string BTK() => "invalid_performance";
        public static string BNh() => "invalid_argument";
        public static string Bmw() => "unsupported_browser_wrapper";
        public static string UD() => "unsupported";
        public static string apf() => "launch_failed";
        public static string BTi() => "browser_exited";
        public static string apg() => "unresponsive";
        public static string BTm() => "heartbeat_unresponsive";
        public static string apH() => "http_unreachable";
        public static string BTM() => "browser_disconnected";
        public static string BsU() => "unsafe_doh_configuration";
        public static string BTl() => "doh_fence_unavailable";
        public static string BNE() => "cleanup_failed";
        public static string Bmz() => "supervisor_failed";
        public static string BmZ() => "ready_timeout";

        // ---- viewer service failure messages ----
        public static string Bsu() => "The viewer service needs a desktop session; headless browsers are not supported.";
        public static string BsV() => "WebGPU is not available to the viewer browser on this machine.";
        public static string Bsv() => "Node.js is not available; the viewer service cannot start.";
        public static string BsW() => "No Chrome or Chromium browser was found for the viewer service.";
        public static string Bsw() => "The browser's DNS-over-HTTPS policy is unsafe for the loopback viewer; the service was not started.";
        public static string BsX() => "The previous viewer instance could not be cleaned up.";
        public static string Bsx() => "The viewer service did not become ready in time.";
        public static string BsY() => "The viewer service supervisor failed.";
        public static string Bsy() => "The viewer service failed.";
    }
}
