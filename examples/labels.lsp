; Label placement, level labels and point labels on a small drawing.
(entmakex '((0 . "POINT") (10 100 100 0) (8 . "LABELS")))
(setq ln (entmakex '((0 . "LINE") (10 0 0 0) (11 30 0 0))))
(setq t1 (entmakex '((0 . "MTEXT") (10 10 0 0) (1 . "A-1") (40 . 2.5) (71 . 5) (8 . "LABELS"))))
(setq t2 (entmakex '((0 . "MTEXT") (10 11 0 0) (1 . "B-2") (40 . 2.5) (71 . 5) (8 . "LABELS"))))
(NORSAVAN_FindLabelPositions t1 '(10 0 0) 3.0 t2 '(11 0 0) 3.0)
(NORSAVAN_PlaceLabels t1 '(10 0 0) 3.0 t2 '(11 0 0) 3.0)
(entget t1)
(entget t2)
(NORSAVAN_PlaceLabels ln '(10 0 0) 3.0)                       ; a line is no label: ExpectedMTextOrMLeader
(NORSAVAN_PreviewLevelLabels "Text" "Standard" 2.5 "LABELS" 0.0 0 3.0 '(5 0 0) 12.5 "+12.50")
(setq r (NORSAVAN_CreateLevelLabels "Callout" "Standard" 2.5 "LABELS" 0.0 1 3.0 '(5 0 0) 12.5 "+12.50" '(20 0 0) 12.6 "+12.60"))
(entget (car (cadr (assoc "Created" r))))
(NORSAVAN_CreateLevelLabels "Text" "Standard")                 ; too few arguments: InvalidArguments
(NORSAVAN_PreviewPointLabels "Callout" "Standard" 2.5 "LABELS" "" '(20 5 0) 10.0 0.0 3.0 "P1" 1)
(setq r (NORSAVAN_CreatePointLabels "RadialCallout" "Standard" 2.5 "LABELS" "" '(25 5 0) 10.0 0.0 3.0 "P2" 3 '(20 20 0)))
(entget (car (cadr (assoc "Created" r))))
(NORSAVAN_CreatePointLabels "Text" "Standard" 2.5 "LABELS" "" '(20 5 0) 10.0 0.0 3.0 "P1" 999)   ; InvalidPointLabelColor
