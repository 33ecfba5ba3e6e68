; Audit report and table, and the nanoCAD 25 functions.
(setq groups '(("Колонны" 0 ((("Plan" "mm" "3.2")) (("Plan" "mm" "-7,1")) (("Plan" "mm" "abc"))))
               ("Стены" 1 ((("TOP" "mm" "4") ("MID" "mm" "-2")) (("BOT" "mm" "%%p0"))))))
(NORSAVAN_AuditRun 2 nil nil 0 nil groups)
(setq r (NORSAVAN_AuditRun 2 nil nil 0 '(100 50 0) groups 2.5))
(entget (cadr (assoc "Created" r)))
(NORSAVAN_AuditRun 0 nil nil 0 nil groups)                  ; InvalidStep
(NORSAVAN_AuditDialog)                                     ; the window cannot open here: an error
(NORSAVAN_HOST)
(NORSAVAN_NC25_BUILD)
(NORSAVAN_NC25_PACKAGE_ROOT)
(NORSAVAN_NC25_DIALOG_STATUS)
(setq mt (entmakex '((0 . "MTEXT") (10 0 0 0) (1 . "+1.5") (40 . 2.5))))
(NORSAVAN_NC25_SetNonAnnotative mt)
(NORSAVAN_NC25_SetNonAnnotative)                           ; InvalidArguments
(entmakex '((0 . "DIMSTYLE") (2 . "NV") (40 . 100.0) (41 . 1.5) (140 . 3.5) (144 . 0.001)))
(setq d (entmakex '((0 . "DIMENSION") (13 0 0 0) (14 10 0 0) (11 5 2 0))))
(NORSAVAN_NC25_DIMSTYLE "NV")
(NORSAVAN_NC25_APPLYDIMSTYLE d "NV")
(NORSAVAN_NC25_DIMSTYLE "ISO-25" d)
(NORSAVAN_NC25_DIMSTYLE "NoSuchStyle")                     ; MissingDimensionStyle
(host:block "NORSAVAN_LEFT_A" '(0 0 0) (list '((0 . "ATTDEF") (10 0 0 0) (2 . "VALUE") (1 . "0") (40 . 2.5))))
(setq br (entmakex '((0 . "INSERT") (2 . "NORSAVAN_LEFT_A") (10 50 50 0) (41 . 2.0) (42 . 3.0) (43 . 1.0))))
(NORSAVAN_NC25_SCALE br)
(NORSAVAN_NC25_SCALE mt)                                   ; NotBlockReference
(NORSAVAN_NC25_BLOCKSET "Plan" "NORSAVAN_LEFT_A" "NORSAVAN_RIGHT_A")
(NORSAVAN_NC25_BLOCKSET "Status")
(NORSAVAN_NC25_BLOCKSET "Frobnicate")                      ; InvalidBlockSetAction
(command "NORSAVAN_NC25_INPUT_TEST")                       ; needs a window: an error here
