/* Autofill for WebViewActivity: the activity appends
   " Quatetec_fill('<user>', '<password>'); " to this script and runs it in the loaded page.
   Fills the first visible password input and the text or e-mail input before it. */
function Quatetec_fill(sUser, sPassword) {
    var vInputs = document.getElementsByTagName('input');
    var aUser = null;
    var aPassword = null;
    for (var i = 0; i < vInputs.length; i++) {
        var aInput = vInputs[i];
        var sType = (aInput.type || 'text').toLowerCase();
        if (aInput.disabled || aInput.readOnly || sType === 'hidden') {
            continue;
        }
        if (sType === 'password') {
            aPassword = aInput;
            break;
        }
        if (sType === 'text' || sType === 'email' || sType === 'tel') {
            aUser = aInput;
        }
    }
    Quatetec_setValue(aUser, sUser);
    Quatetec_setValue(aPassword, sPassword);
    return aPassword !== null;
}

/* Sets the value and fires the events that pages listen to. */
function Quatetec_setValue(aInput, sValue) {
    if (aInput === null || sValue === null || sValue === undefined || sValue === '') {
        return;
    }
    aInput.value = sValue;
    var vEvents = ['input', 'change'];
    for (var i = 0; i < vEvents.length; i++) {
        var aEvent = document.createEvent('HTMLEvents');
        aEvent.initEvent(vEvents[i], true, true);
        aInput.dispatchEvent(aEvent);
    }
}
