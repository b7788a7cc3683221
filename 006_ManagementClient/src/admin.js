// Client script of the admin pages. The pages name their controls by server ID; under the master
// page the client IDs carry a prefix (ctl00_contentMain_...), so controls are found by ID suffix.
function findControl(id, doc) {
    doc = doc || document;
    var element = doc.getElementById(id);
    if (element)
        return element;
    var elements = doc.getElementsByTagName('*');
    for (var i = 0; i < elements.length; i++) {
        var elementId = elements[i].id || '';
        if (elementId.length > id.length && elementId.substr(elementId.length - id.length - 1) == '_' + id)
            return elements[i];
    }
    return null;
}

// Settings page: the excluded users list and the hidden field ExcludedUsers_value hold the same
// entries in the same order ("G:" or "U:" + domain\name, separated by commas in the field).
var excludedUsersListId = 'lbExcludedUsers';

function getExcludedUsers() {
    var field = document.getElementById('ExcludedUsers_value');
    var entries = [];
    var values = field.value.split(',');
    for (var i = 0; i < values.length; i++) {
        if (values[i] != '')
            entries.push(values[i]);
    }
    return entries;
}

function openWindow(listId) {
    excludedUsersListId = listId;
    window.open('excludedUsersEditor.aspx', 'excludedUsersEditor', 'width=460,height=420,resizable=yes,scrollbars=yes');
}

// Adds an entry chosen in the editor, unless the list holds it already.
function addExcludedUser(value) {
    var list = findControl(excludedUsersListId);
    for (var i = 0; i < list.options.length; i++) {
        if (list.options[i].value == value)
            return;
    }
    list.options[list.options.length] = new Option(value.substr(2), value);
    var entries = getExcludedUsers();
    entries.push(value);
    document.getElementById('ExcludedUsers_value').value = entries.join(',');
}

function onDelete() {
    var list = findControl(excludedUsersListId);
    var entries = getExcludedUsers();
    for (var i = list.options.length - 1; i >= 0; i--) {
        if (list.options[i].selected) {
            list.remove(i);
            entries.splice(i, 1);
        }
    }
    document.getElementById('ExcludedUsers_value').value = entries.join(',');
}

// Excluded users editor: OK hands the selected groups and users to the settings page.
function onEditorOK() {
    var list = findControl('lbACL');
    for (var i = 0; i < list.options.length; i++) {
        if (list.options[i].selected)
            window.opener.addExcludedUser(list.options[i].value);
    }
    window.close();
}

// Questions page: a move button is enabled while its list has a selection.
function OnListBoxChange(listId, buttonIds) {
    var list = findControl(listId);
    var buttons = buttonIds.split(',');
    for (var i = 0; i < buttons.length; i++) {
        var button = findControl(buttons[i]);
        button.disabled = (list.selectedIndex < 0);
        button.className = button.disabled ? 'button button_disabled' : 'button';
    }
}

var bDoWeightCheck = false;

function OnSubmit() {
    return true;
}
