; Licence functions and settings dialogs. Start the licence server stand-in first and point the
; plug-in at it:  python3 stubs/license-server/server.py 8766 &  export NORSAVAN_LICENSE_SERVER=http://127.0.0.1:8766
(NORSAVAN_CheckLicense)                 ; no saved login here: authentication-required
(NORSAVAN_CheckLicense "3578" 1)        ; refresh
(NORSAVAN_CheckLicense "3578" 5)        ; bad refresh flag: invalid-arguments
(NORSAVAN_WaitLicense)
(NORSAVAN_EnsureLicense)                ; the sign-in window cannot open here: the refusal stands
(NORSAVAN_LicenseInfo)                  ; the licence window cannot open here: cancelled
(NORSAVAN_DialPointFromPoint)           ; dialogs need WPF: an error here
(NORSAVAN_DialDistCurve)
