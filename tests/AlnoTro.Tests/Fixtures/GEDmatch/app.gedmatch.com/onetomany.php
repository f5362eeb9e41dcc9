<html><body>One-to-many</body></html>
