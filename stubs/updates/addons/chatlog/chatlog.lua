-- chatlog: writes the chat to a log file.
print("chatlog 1.2 loaded")
