<html><body>Welcome, you are logged in.</body></html>
