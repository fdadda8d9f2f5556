// RD Web Access stand-in: launches a resource by opening its .rdp file.
function goRDP(element, file) {
    window.location.href = file;
    return false;
}
