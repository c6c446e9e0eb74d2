-- Schema of cap.db, the postal-code table that CapManager reads from the application folder.
CREATE TABLE tab_cap (
    capi_cap TEXT NOT NULL,
    comu_cap TEXT NOT NULL,
    com2_cap TEXT,
    prov_cap TEXT
);
