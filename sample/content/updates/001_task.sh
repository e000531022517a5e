#!/bin/sh
# A run-once task: the launcher runs it once in data/, and it leaves a line in the site's task.log.
echo "task ran $(date)" >> ../task.log
