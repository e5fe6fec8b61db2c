CREATE TABLE debtor (
    debtorno text PRIMARY KEY,
    debtorname text NOT NULL,
    email text,
    creditmax numeric(12,2) NOT NULL DEFAULT 0
);

-- The ledger: invoices positive, payments negative and due on their own date.
CREATE TABLE debtorentry (
    debtorno text NOT NULL REFERENCES debtor,
    entrydate date NOT NULL,
    duedate date NOT NULL,
    amount numeric(12,2) NOT NULL
);

CREATE TABLE salesorder (
    orderno text PRIMARY KEY,
    debtorno text NOT NULL REFERENCES debtor,
    orderamount numeric(12,2) NOT NULL,
    invready boolean NOT NULL DEFAULT false,
    invblocked boolean NOT NULL DEFAULT false
);
