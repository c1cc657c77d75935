-- timers: shows countdown timers.
print("timers 2.0 loaded")
