#!/bin/sh
# Stand-in for the main application, which is not part of this project: the updater starts it
# again after an update. It only records, in its working folder, that it was started.
date >> started.txt
