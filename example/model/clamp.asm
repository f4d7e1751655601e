occurrence bracket.par 0 0 0
occurrence pin.par 0.02 0.01 0.01
property Supplier ACME
