<html><form action="login_check.php"></form></html>
