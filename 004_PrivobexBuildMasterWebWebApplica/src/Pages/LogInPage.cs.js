/* "Log In as Admin/Admin" fills the form with the default credentials and presses Log In. */
$(function () {
    $('#auto-login').click(function () {
        $('#buildmaster-login-user').val('Admin');
        $('#buildmaster-login-password').val('Admin');
        $('#buildmaster-login-button').click();
        return false;
    });
});
